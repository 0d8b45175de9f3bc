// Stands in for NeuralNetwork.NumSharp's Adam optimizer (learning rate, beta1, beta2, learning-rate decay).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NeuralNetwork.NumSharp.Optimizers
{
    public class Adam : BaseOptimizer
    {
        public float Beta1 { get; set; }

        public float Beta2 { get; set; }

        // The step size at step t is LearningRate / (1 + Decay * (t - 1)).
        public float Decay { get; set; }

        public double Epsilon { get; set; } = 1e-8;

        // First and second moment estimates, by parameter key.
        public Dictionary<string, double[]> Moments { get; set; } = new Dictionary<string, double[]>();

        public Dictionary<string, double[]> Velocities { get; set; } = new Dictionary<string, double[]>();

        [JsonConstructor]
        Adam()
        {
        }

        public Adam(float lr = 0.001f, float beta_1 = 0.9f, float beta_2 = 0.999f, float decay = 0f)
        {
            LearningRate = lr;
            Beta1 = beta_1;
            Beta2 = beta_2;
            Decay = decay;
        }

        public override void Update(string key, double[] parameter, double[] grad)
        {
            int t = Math.Max(1, Iteration);
            double[] m = State(Moments, key, parameter.Length);
            double[] v = State(Velocities, key, parameter.Length);
            double lr = LearningRate / (1.0 + Decay * (t - 1));
            double b1 = Beta1;
            double b2 = Beta2;
            double correction1 = 1.0 - Math.Pow(b1, t);
            double correction2 = 1.0 - Math.Pow(b2, t);
            for (int i = 0; i < parameter.Length; i++)
            {
                double g = grad[i];
                m[i] = b1 * m[i] + (1.0 - b1) * g;
                v[i] = b2 * v[i] + (1.0 - b2) * g * g;
                double mHat = m[i] / correction1;
                double vHat = v[i] / correction2;
                parameter[i] -= lr * mHat / (Math.Sqrt(vHat) + Epsilon);
            }
        }

        static double[] State(Dictionary<string, double[]> states, string key, int length)
        {
            double[] state;
            if (!states.TryGetValue(key, out state) || state == null || state.Length != length)
            {
                state = new double[length];
                states[key] = state;
            }
            return state;
        }
    }
}
