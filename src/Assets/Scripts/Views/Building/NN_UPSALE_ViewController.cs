/*
 * Declares a view that adds nothing and behaves exactly as LOGREG_ViewController.
 */
using UnityEngine;

public class NN_UPSALE_ViewController : LOGREG_ViewController
{
}
