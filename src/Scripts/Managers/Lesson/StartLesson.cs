/*
 * On button click, plays the UI sound, runs the lesson named by LessonKey through Controller and
 * logs LessonOpened with LessonAnalyticsId.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class StartLesson : ActiveComponent
{
    public string LessonKey = "";
    public int LessonAnalyticsId;
    public bool ShowOutro = false;
    private void Awake()
    {
        // Requires a Button on this object; otherwise GetComponent returns null and Awake throws.
        gameObject.GetComponent<Button>().onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);

            Controller.Run(LessonKey);

            Dictionary<string, object> eParams = new Dictionary<string, object>();
            eParams.Add("LessonNumber", LessonAnalyticsId);
            Program.Amp.Event("LessonOpened", eParams);
        });
    }
}
