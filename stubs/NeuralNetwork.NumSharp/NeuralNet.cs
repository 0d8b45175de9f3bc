// Stands in for NeuralNetwork.NumSharp's NeuralNet: a stack of layers trained with an optimizer, a cost and an optional metric.
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using NeuralNetwork.NumSharp.Cost;
using NeuralNetwork.NumSharp.Layers;
using NeuralNetwork.NumSharp.Metrics;
using NeuralNetwork.NumSharp.Optimizers;
using NumSharp;

namespace NeuralNetwork.NumSharp
{
    public class NeuralNet
    {
        public List<BaseLayer> Layers { get; set; } = new List<BaseLayer>();

        public BaseOptimizer Optimizer { get; set; }

        public BaseCost Cost { get; set; }

        public BaseMetric Metric { get; set; }

        // One value a training epoch: the mean cost over the epoch's samples.
        public List<float> TrainingLoss { get; set; } = new List<float>();

        // One value a training epoch when the metric is asked for: the metric over the epoch's samples.
        public List<float> TrainingMetrics { get; set; } = new List<float>();

        // A free label the owner sets (the game writes the building id there).
        public string Type { get; set; }

        [JsonConstructor]
        NeuralNet()
        {
        }

        public NeuralNet(BaseOptimizer optimizer, BaseCost cost, BaseMetric metric = null)
        {
            Optimizer = optimizer;
            Cost = cost;
            Metric = metric;
        }

        public void Add(BaseLayer layer)
        {
            Layers.Add(layer);
        }

        // Runs numIterations epochs over (x, y) in mini-batches of batchSize rows, in row order. Each epoch is done
        // in one go; the routine yields once between epochs, so a single epoch completes inside StartCoroutine.
        public IEnumerator Train(NDArray x, NDArray y, int numIterations, int batchSize, bool calcMetrics = false)
        {
            if (Layers.Count == 0)
            {
                throw new InvalidOperationException("The network has no layers.");
            }
            if (Optimizer == null || Cost == null)
            {
                throw new InvalidOperationException("The network needs an optimizer and a cost to train.");
            }
            int rows = RowCount(x);
            double[] xs = x.ToArray<double>();
            double[] ys = y.ToArray<double>();
            int inputs = Layers[0].InputSize;
            int outputs = Layers[Layers.Count - 1].OutputSize;
            if (rows == 0 || xs.Length != rows * inputs)
            {
                throw new ArgumentException("x must have " + inputs + " columns a row, got " + xs.Length + " values in " + rows + " rows.");
            }
            if (ys.Length != rows * outputs)
            {
                throw new ArgumentException("y must have " + outputs + " columns a row, got " + ys.Length + " values for " + rows + " rows.");
            }
            if (batchSize <= 0 || batchSize > rows)
            {
                batchSize = rows;
            }
            for (int iteration = 0; iteration < numIterations; iteration++)
            {
                var passes = new List<LayerPass>();
                foreach (BaseLayer layer in Layers)
                {
                    passes.Add(layer.Begin());
                }
                double lossSum = 0;
                double metricSum = 0;
                BaseMetric metric = calcMetrics ? Metric : null;
                for (int start = 0; start < rows; start += batchSize)
                {
                    int n = Math.Min(batchSize, rows - start);
                    double[] batchX = new double[n * inputs];
                    double[] batchY = new double[n * outputs];
                    Array.Copy(xs, start * inputs, batchX, 0, batchX.Length);
                    Array.Copy(ys, start * outputs, batchY, 0, batchY.Length);

                    double[] activation = batchX;
                    for (int i = 0; i < Layers.Count; i++)
                    {
                        activation = Layers[i].Forward(passes[i], activation, n);
                    }
                    lossSum += Cost.Loss(activation, batchY) * n;
                    if (metric != null)
                    {
                        metricSum += metric.Calculate(activation, batchY) * n;
                    }

                    double[] grad = Cost.Gradient(activation, batchY);
                    for (int i = Layers.Count - 1; i >= 0; i--)
                    {
                        grad = Layers[i].Backward(passes[i], grad, n);
                    }

                    Optimizer.Step();
                    for (int i = 0; i < Layers.Count; i++)
                    {
                        foreach (KeyValuePair<string, double[]> parameter in passes[i].Parameters)
                        {
                            Optimizer.Update(i + "." + parameter.Key, parameter.Value, passes[i].Grads[parameter.Key]);
                        }
                    }
                }
                for (int i = 0; i < Layers.Count; i++)
                {
                    Layers[i].End(passes[i]);
                }
                TrainingLoss.Add((float)(lossSum / rows));
                if (metric != null)
                {
                    TrainingMetrics.Add((float)(metricSum / rows));
                }
                if (iteration < numIterations - 1)
                {
                    yield return null;
                }
            }
        }

        // x: one row a sample (a 1-D array is one sample). Returns float64 (rows, outputs).
        public NDArray Predict(NDArray x)
        {
            if (Layers.Count == 0)
            {
                throw new InvalidOperationException("The network has no layers.");
            }
            int rows = RowCount(x);
            double[] activation = x.ToArray<double>();
            int inputs = Layers[0].InputSize;
            if (rows == 0 || activation.Length != rows * inputs)
            {
                throw new ArgumentException("x must have " + inputs + " columns a row, got " + activation.Length + " values in " + rows + " rows.");
            }
            foreach (BaseLayer layer in Layers)
            {
                activation = layer.Forward(layer.Begin(), activation, rows);
            }
            return new NDArray(activation).reshape(rows, Layers[Layers.Count - 1].OutputSize);
        }

        // Drops what a save does not need: the last batch's inputs, outputs and gradients kept on the layers, and
        // the loss history. Weights, optimizer state and the metrics not yet read by the owner stay.
        public void ClearBeforeSave()
        {
            foreach (BaseLayer layer in Layers)
            {
                layer.ClearCaches();
            }
            TrainingLoss.Clear();
        }

        static int RowCount(NDArray x)
        {
            if (x.ndim <= 1)
            {
                return x.size > 0 ? 1 : 0;
            }
            return (int)x.shape[0];
        }
    }
}
