// Stands in for NeuralNetwork.NumSharp's identity activation (a layer given "" as its activation).
namespace NeuralNetwork.NumSharp.Activations
{
    public class Linear : BaseActivation
    {
        public override double FanInGain => 1.0;

        public override void Forward(double[] z, double[] a)
        {
            System.Array.Copy(z, a, z.Length);
        }

        public override void Backward(double[] z, double[] a, double[] grad)
        {
        }
    }
}
