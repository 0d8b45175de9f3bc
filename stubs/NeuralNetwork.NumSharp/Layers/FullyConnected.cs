// Stands in for NeuralNetwork.NumSharp's FullyConnected layer: output = activation(input . w + b).
using System;
using Newtonsoft.Json;
using NeuralNetwork.NumSharp.Activations;
using NumSharp;

namespace NeuralNetwork.NumSharp.Layers
{
    public class FullyConnected : BaseLayer
    {
        static readonly Random random = new Random(12345);

        public int InputDim { get; set; }

        public int OutputDim { get; set; }

        // "relu", or "" / null / "linear" for none.
        public string Activation { get; set; }

        // "normal" (random, scaled to the fan-in) or "zero".
        public string Init { get; set; }

        [JsonIgnore]
        public override int InputSize => InputDim;

        [JsonIgnore]
        public override int OutputSize => OutputDim;

        [JsonConstructor]
        FullyConnected()
        {
        }

        public FullyConnected(int input_dim, int output_dim, string act, string init)
        {
            if (input_dim <= 0 || output_dim <= 0)
            {
                throw new ArgumentException("A layer needs at least one input and one output (got " + input_dim + " x " + output_dim + ").");
            }
            InputDim = input_dim;
            OutputDim = output_dim;
            Activation = act ?? "";
            Init = init;
            BaseActivation activation = BaseActivation.Get(Activation);
            var w = new double[input_dim * output_dim];
            switch (init)
            {
                case "zero":
                    break;
                case "normal":
                    double std = Math.Sqrt(activation.FanInGain / input_dim);
                    lock (random)
                    {
                        for (int i = 0; i < w.Length; i++)
                        {
                            w[i] = std * Gaussian();
                        }
                    }
                    break;
                default:
                    throw new ArgumentException("Unknown weight init \"" + init + "\" (\"normal\" or \"zero\").");
            }
            Parameters["w"] = new NDArray(w).reshape(input_dim, output_dim);
            Parameters["b"] = new NDArray(new double[output_dim]).reshape(1, output_dim);
        }

        public override double[] Forward(LayerPass pass, double[] x, int rows)
        {
            double[] w = pass.Parameters["w"];
            double[] b = pass.Parameters["b"];
            int nIn = InputDim;
            int nOut = OutputDim;
            var z = new double[rows * nOut];
            for (int r = 0; r < rows; r++)
            {
                int zRow = r * nOut;
                for (int o = 0; o < nOut; o++)
                {
                    z[zRow + o] = b[o];
                }
                int xRow = r * nIn;
                for (int i = 0; i < nIn; i++)
                {
                    double xi = x[xRow + i];
                    if (xi == 0)
                    {
                        continue;
                    }
                    int wRow = i * nOut;
                    for (int o = 0; o < nOut; o++)
                    {
                        z[zRow + o] += xi * w[wRow + o];
                    }
                }
            }
            var a = new double[z.Length];
            BaseActivation.Get(Activation).Forward(z, a);
            pass.Input = x;
            pass.PreActivation = z;
            pass.Output = a;
            pass.Rows = rows;
            return a;
        }

        public override double[] Backward(LayerPass pass, double[] gradOutput, int rows)
        {
            double[] w = pass.Parameters["w"];
            double[] x = pass.Input;
            int nIn = InputDim;
            int nOut = OutputDim;
            var gz = (double[])gradOutput.Clone();
            BaseActivation.Get(Activation).Backward(pass.PreActivation, pass.Output, gz);
            var gw = new double[nIn * nOut];
            var gb = new double[nOut];
            var gx = new double[rows * nIn];
            for (int r = 0; r < rows; r++)
            {
                int zRow = r * nOut;
                int xRow = r * nIn;
                for (int o = 0; o < nOut; o++)
                {
                    gb[o] += gz[zRow + o];
                }
                for (int i = 0; i < nIn; i++)
                {
                    double xi = x[xRow + i];
                    int wRow = i * nOut;
                    double sum = 0;
                    for (int o = 0; o < nOut; o++)
                    {
                        double g = gz[zRow + o];
                        gw[wRow + o] += xi * g;
                        sum += g * w[wRow + o];
                    }
                    gx[xRow + i] = sum;
                }
            }
            pass.Grads["w"] = gw;
            pass.Grads["b"] = gb;
            return gx;
        }

        static double Gaussian()
        {
            double u1 = 1.0 - random.NextDouble();
            double u2 = random.NextDouble();
            return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
        }
    }
}
