// Stands in for NeuralNetwork.NumSharp's activations: chosen by the name a layer is given.
using System;

namespace NeuralNetwork.NumSharp.Activations
{
    public abstract class BaseActivation
    {
        static readonly BaseActivation relu = new ReLU();
        static readonly BaseActivation linear = new Linear();

        // The gain used to scale "normal" initial weights: variance = FanInGain / inputs.
        public abstract double FanInGain { get; }

        public static BaseActivation Get(string name)
        {
            switch ((name ?? "").ToLowerInvariant())
            {
                case "relu":
                    return relu;
                case "":
                case "linear":
                    return linear;
                default:
                    throw new ArgumentException("Unknown activation \"" + name + "\" (\"relu\" or \"\").");
            }
        }

        public abstract void Forward(double[] z, double[] a);

        // Multiplies grad, in place, by da/dz.
        public abstract void Backward(double[] z, double[] a, double[] grad);
    }
}
