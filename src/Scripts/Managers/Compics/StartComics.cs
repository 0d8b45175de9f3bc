/*
 * Button handler that plays the UI sound, opens the comics view with this component's Id, slide
 * count and BigSlides, and logs a ComicsOpened analytics event carrying the Id.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class StartComics : ActiveComponent
{
    public string Id = string.Empty;
    public int Slides = 1;
    public string BigSlides = string.Empty;

    private void StartComcis()
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);

        Comics comics = new Comics();
        comics.Id = Id;
        comics.Slides = Slides;
        comics.BigSlides = BigSlides;

        Controller.ComicsView.Enable();
        Controller.ComicsView.SetData(comics);
        
        Dictionary<string, object> eParams = new Dictionary<string, object>();
        eParams.Add("ComicsId", Id);
        Program.Amp.Event("ComicsOpened", eParams);
    }

    private void Awake()
    {
        // Needs a Button on the same object; the click listener is attached once, in Awake.
        gameObject.GetComponent<Button>().onClick.AddListener(StartComcis);
    }
}
