/*
 * A keyed record of slide settings: a count defaulting to 1, a start slide, a BigSlides string, a
 * hide list and a flag.
 */
using System.Collections.Generic;

public class Comics : BaseKeyData
{
	public int Slides = 1;
	public int StartSlide;
	public string BigSlides = string.Empty;
	public List<string> HideList = new List<string>();
	public bool Hidden;
}
