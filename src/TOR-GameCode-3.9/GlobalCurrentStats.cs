/*
 * Holds four public float values, all zero until set; the constructor does nothing.
 */
using UnityEngine;

public class GlobalCurrentStats
{
    public float GlobalExpMult = 0;
    public float BaseAddArticleValue = 0;
    public float BaseResearchersValue = 0;
    public float HypeMult = 0;

    public GlobalCurrentStats()
    {

    }

}
