// Stands in for NeuralNetwork.NumSharp's layer base: named parameter arrays plus the forward and backward steps the net runs.
using System.Collections.Generic;
using Newtonsoft.Json;
using NumSharp;

namespace NeuralNetwork.NumSharp.Layers
{
    // The working copy of one layer's numbers for one training epoch or one prediction.
    public sealed class LayerPass
    {
        public readonly Dictionary<string, double[]> Parameters = new Dictionary<string, double[]>();
        public readonly Dictionary<string, double[]> Grads = new Dictionary<string, double[]>();
        public double[] Input;
        public double[] PreActivation;
        public double[] Output;
        public int Rows;
    }

    public abstract class BaseLayer
    {
        // Saved: the trained numbers ("w" is (inputs, outputs), "b" is (1, outputs)).
        [JsonProperty(ItemConverterType = typeof(NDArrayJsonConverter))]
        public Dictionary<string, NDArray> Parameters { get; set; } = new Dictionary<string, NDArray>();

        // Not saved: the last training batch's gradients, input and output.
        [JsonIgnore]
        public Dictionary<string, NDArray> Grads { get; set; } = new Dictionary<string, NDArray>();

        [JsonIgnore]
        public NDArray Input { get; set; }

        [JsonIgnore]
        public NDArray Output { get; set; }

        [JsonIgnore]
        public abstract int InputSize { get; }

        [JsonIgnore]
        public abstract int OutputSize { get; }

        // Copies the parameters out into plain arrays.
        public LayerPass Begin()
        {
            var pass = new LayerPass();
            foreach (KeyValuePair<string, NDArray> parameter in Parameters)
            {
                pass.Parameters[parameter.Key] = parameter.Value.ToArray<double>();
            }
            return pass;
        }

        // x is rows x InputSize, row-major; returns rows x OutputSize.
        public abstract double[] Forward(LayerPass pass, double[] x, int rows);

        // gradOutput is d(cost)/d(output) of the last Forward on this pass; fills pass.Grads and returns d(cost)/d(input).
        public abstract double[] Backward(LayerPass pass, double[] gradOutput, int rows);

        // Writes the (updated) parameters back into the arrays in Parameters, in place, and keeps the last batch.
        public void End(LayerPass pass)
        {
            foreach (KeyValuePair<string, double[]> parameter in pass.Parameters)
            {
                NDArray target;
                Parameters.TryGetValue(parameter.Key, out target);
                if (!ReferenceEquals(target, null) && target.dtype == typeof(double) && target.size == parameter.Value.Length)
                {
                    var storage = target.Data<double>();
                    for (int i = 0; i < parameter.Value.Length; i++)
                    {
                        storage[i] = parameter.Value[i];
                    }
                }
                else
                {
                    long[] shape = !ReferenceEquals(target, null) ? target.shape : new long[] { parameter.Value.Length };
                    Parameters[parameter.Key] = Reshaped(parameter.Value, shape);
                }
            }
            var grads = new Dictionary<string, NDArray>();
            foreach (KeyValuePair<string, double[]> grad in pass.Grads)
            {
                grads[grad.Key] = Reshaped(grad.Value, Parameters[grad.Key].shape);
            }
            Grads = grads;
            if (pass.Input != null && pass.Output != null)
            {
                Input = new NDArray(pass.Input).reshape(pass.Rows, InputSize);
                Output = new NDArray(pass.Output).reshape(pass.Rows, OutputSize);
            }
        }

        public void ClearCaches()
        {
            Grads = new Dictionary<string, NDArray>();
            Input = null;
            Output = null;
        }

        static NDArray Reshaped(double[] values, long[] shape)
        {
            var dims = new int[shape.Length];
            for (int i = 0; i < shape.Length; i++)
            {
                dims[i] = (int)shape[i];
            }
            return new NDArray(values).reshape(dims);
        }
    }
}
