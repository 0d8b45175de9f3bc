// Stands in for NeuralNetwork.NumSharp's metric base: a score of predictions against labels, recorded while training.
namespace NeuralNetwork.NumSharp.Metrics
{
    public abstract class BaseMetric
    {
        // preds and labels: the same length, row-major.
        public abstract double Calculate(double[] preds, double[] labels);
    }
}
