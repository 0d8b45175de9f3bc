/// <summary>
/// Inherits every member of NN_PRICE_ViewController and adds nothing of its own.
/// </summary>
public class NN4_PRICE_ViewController : NN_PRICE_ViewController
{
}
