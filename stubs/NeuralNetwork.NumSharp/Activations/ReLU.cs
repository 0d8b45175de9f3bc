// Stands in for NeuralNetwork.NumSharp's ReLU activation: max(0, z).
namespace NeuralNetwork.NumSharp.Activations
{
    public class ReLU : BaseActivation
    {
        public override double FanInGain => 2.0;

        public override void Forward(double[] z, double[] a)
        {
            for (int i = 0; i < z.Length; i++)
            {
                a[i] = z[i] > 0 ? z[i] : 0;
            }
        }

        public override void Backward(double[] z, double[] a, double[] grad)
        {
            for (int i = 0; i < z.Length; i++)
            {
                if (z[i] <= 0)
                {
                    grad[i] = 0;
                }
            }
        }
    }
}
