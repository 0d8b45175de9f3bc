// Stands in for NeuralNetwork.NumSharp's MeanAbsoluteError metric: mean of |pred - label| over every value.
using System;

namespace NeuralNetwork.NumSharp.Metrics
{
    public class MeanAbsoluteError : BaseMetric
    {
        public override double Calculate(double[] preds, double[] labels)
        {
            double sum = 0;
            for (int i = 0; i < preds.Length; i++)
            {
                sum += Math.Abs(preds[i] - labels[i]);
            }
            return preds.Length == 0 ? 0 : sum / preds.Length;
        }
    }
}
