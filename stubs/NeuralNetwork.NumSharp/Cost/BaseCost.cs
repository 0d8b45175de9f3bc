// Stands in for NeuralNetwork.NumSharp's cost base: the loss a net minimises and its gradient.
namespace NeuralNetwork.NumSharp.Cost
{
    public abstract class BaseCost
    {
        // preds and labels: the same length, row-major.
        public abstract double Loss(double[] preds, double[] labels);

        // d(Loss)/d(preds).
        public abstract double[] Gradient(double[] preds, double[] labels);
    }
}
