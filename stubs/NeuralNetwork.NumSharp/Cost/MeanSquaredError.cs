// Stands in for NeuralNetwork.NumSharp's MeanSquaredError cost: mean of (pred - label)^2 over every value.
namespace NeuralNetwork.NumSharp.Cost
{
    public class MeanSquaredError : BaseCost
    {
        public override double Loss(double[] preds, double[] labels)
        {
            double sum = 0;
            for (int i = 0; i < preds.Length; i++)
            {
                double d = preds[i] - labels[i];
                sum += d * d;
            }
            return preds.Length == 0 ? 0 : sum / preds.Length;
        }

        public override double[] Gradient(double[] preds, double[] labels)
        {
            var grad = new double[preds.Length];
            for (int i = 0; i < preds.Length; i++)
            {
                grad[i] = 2.0 * (preds[i] - labels[i]) / preds.Length;
            }
            return grad;
        }
    }
}
