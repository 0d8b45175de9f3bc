// Stands in for NeuralNetwork.NumSharp's optimizer base: one Step a mini-batch, then an Update for each parameter array.
namespace NeuralNetwork.NumSharp.Optimizers
{
    public abstract class BaseOptimizer
    {
        public float LearningRate { get; set; }

        // Mini-batch steps taken so far.
        public int Iteration { get; set; }

        public virtual void Step()
        {
            Iteration++;
        }

        // key names the parameter array (layer index and parameter name) so per-parameter state can be kept.
        public abstract void Update(string key, double[] parameter, double[] grad);
    }
}
