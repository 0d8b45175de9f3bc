// Stands in for the maker's OperatorTools (remote announcement config and feedback upload): no server here; feedback is kept in memory and accepted.
using UnityEngine;
using UnityEngine.Events;

namespace Soldadex.Operator
{
    public class OperatorTools : MonoBehaviour
    {
        // Raised after TryDonwloadConfig: true when a config arrived.
        public UnityEvent<bool> OnConfigReceived = new UnityEvent<bool>();

        // Raised after SendFeedback: true when the report was accepted (here: recorded in LastFeedback).
        public UnityEvent<bool> OnFeedbackSent = new UnityEvent<bool>();

        // Null until a config arrives, which never happens without a server.
        public OperatorConfig Config;

        public int ConfigRequests;

        public OperatorFeedback LastFeedback;

        public int FeedbackCount;

        public bool IsConfigHealthy
        {
            get
            {
                return Config != null && !string.IsNullOrEmpty(Config.Title) && !string.IsNullOrEmpty(Config.URL) && Config.RemainingTime.Ticks > 0;
            }
        }

        public void TryDonwloadConfig()
        {
            ConfigRequests++;
            OnConfigReceived.Invoke(false);
        }

        public void SendFeedback(Texture2D screenshot, byte[] save, string text, string keyword, string time, string version, string specs)
        {
            var feedback = new OperatorFeedback();
            feedback.Screenshot = screenshot;
            feedback.Save = save;
            feedback.Text = text;
            feedback.Keyword = keyword;
            feedback.Time = time;
            feedback.Version = version;
            feedback.Specs = specs;
            LastFeedback = feedback;
            FeedbackCount++;
            OnFeedbackSent.Invoke(true);
        }
    }
}
