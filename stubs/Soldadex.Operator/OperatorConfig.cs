// Stands in for the OperatorTools remote config: an announcement (picture, title, link) shown until its end time.
using System;
using UnityEngine;

namespace Soldadex.Operator
{
    public class OperatorConfig
    {
        public Sprite Sprite;
        public string Title;
        public string URL;
        public DateTime EndTimeUtc;

        public TimeSpan RemainingTime
        {
            get
            {
                TimeSpan left = EndTimeUtc - DateTime.UtcNow;
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }

        // "2d 03:04:05", or "03:04:05" under a day.
        public string GetRemainingTimeString()
        {
            TimeSpan left = RemainingTime;
            string clock = left.Hours.ToString("00") + ":" + left.Minutes.ToString("00") + ":" + left.Seconds.ToString("00");
            return left.Days > 0 ? left.Days + "d " + clock : clock;
        }
    }
}
