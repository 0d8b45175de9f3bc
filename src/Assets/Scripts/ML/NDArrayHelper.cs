/*
 * Copies a NumSharp NDArray's elements into a plain double array, data.
 */
using NumSharp;

public class NDArrayHelper {
    public double[] data;

    public NDArrayHelper(NDArray array) {
        data = array.ToArray<double>();
    }
}
