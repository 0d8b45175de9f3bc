/*
 * Holds a default material, an outline material and a highlight colour.
 */
using UnityEngine;

public class ViewSettings : ActiveComponent
{
    public Material DefaultMaterial;
    public Material OutlineMaterial;
    public Color HighlightColor;
}
