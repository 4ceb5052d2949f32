/*
 * Holds one network layer's per-node values (activations, errors, labels and min/max ranges) plus
 * jagged per-node weight and learning-rate tables whose rows are left for other code to allocate.
 */
namespace NxNet_V2
{
	public class Layer
	{
		public double[]	 Activation;
		public double[]	 Error;
		public double[][] Weight;
		public double[][] WeightSave;
		public double[][] WeightsSumDelta;
		public double[][] LearningRates;
		public double[][] LearningRatesDelta;
		public double[][] LearningRatesDeltaBar;
		public double[][] dWeight;
		public string[]   NodeLabels;
		public double[]   NodeMaximums;
		public double[]   NodeMinimums;

		private int _nodes;

		public Layer (int nodes)
		{
			_nodes = nodes;

			Activation = new double[nodes];
			Error  = new double[nodes];
			// Only the outer arrays are created here; each node's row stays null until assigned
			// elsewhere, so indexing Weight[i][j] fails before then.
			Weight = new double[nodes][];
			WeightSave = new double[nodes][];
			WeightsSumDelta = new double[nodes][];
			LearningRates = new double[nodes][];
			LearningRatesDelta = new double[nodes][];
			LearningRatesDeltaBar = new double[nodes][];
			dWeight = new double[nodes][];
			for (int i=0; i<nodes; i++)
			{
				Activation[i] = Error[i] = 0.0f;
			}
			// Node 0 starts at 1.0 while all other nodes start at 0; a nodes value of 0 makes this
			// line throw IndexOutOfRangeException.
			Activation[0] = 1.0f;

			NodeLabels   = new string[nodes];
			NodeMaximums = new double[nodes];
			NodeMinimums = new double[nodes];
		}

		//Sets the node label at a specified index
		public void SetNodeLabel(string label, int index)
		{
			NodeLabels[index] = label;
		}

		//returns a clone of the layer label for node i
		public string GetLabel(int i)
		{
			// Labels start null, so calling this for a node never set through SetNodeLabel throws
			// NullReferenceException.
			return (string)NodeLabels[i].Clone();
		}

		//gets the number of nodes in this layer
		public int Nodes
		{
			get{return _nodes;}
		}
	}

}
