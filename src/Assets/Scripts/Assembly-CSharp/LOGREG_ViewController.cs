/*
 * Reuses the linear-regression price view unchanged, adding no members.
 */
using UnityEngine;

public class LOGREG_ViewController : LR_PRICE_ViewController
{
}
