/*
 * Implements a fully connected feed-forward network of sigmoid layers, trained case by case with
 * backpropagation, momentum and a separate learning rate for each weight. TrainNet draws random
 * training cases from a DataManager. Each case passes through SetInputValues, _propagate_net,
 * _compute_output_error, _backpropagate_net and _adjust_weights, in that order, and the steps
 * share state through each Layer's arrays. VerifyTraining tracks the lowest verification error and
 * snapshots weights into WeightSave, which EvaluateNet restores before it computes a per-output
 * correlation and significance. SaveNetState and LoadNet write and read the whole state in one
 * fixed binary field order.
 */
using System;
using System.IO;

namespace NxNet_V2
{
	public class NeuralNet
	{
		/// <summary>
		/// Index 0 is the input layer and the last index is the output layer, with hidden layers in
		/// between.
		/// </summary>
		Layer[] _layers; //hold layers of NN

		int _total_layers; //total layers in the net

		public enum TrainingFlags
		{
			IgnoredWeights,
			SavedWeights,
			Stopped
		};

		/// <summary>
		/// Filled by EvaluateNet with one slot per output node: correlation r, its t statistic and
		/// a two-tailed p value.
		/// </summary>
		public double[] _eval_r;
		public double[] _eval_t;
		public double[] _eval_p;

		Layer _inputlayer; //hold reference to input layer
		Layer _outputlayer; //hold refernce to output layer
	
		double _learning_rate;  // learning rate used when training
		double _theta, _K, _alpha, _phi, _gain;
		double _error; // current error
		int _training_iterations;
		double _training_error, _verify_error;
		/// <summary>
		/// _min_error is the lowest average verification error seen since the last
		/// InitializeWeights, and VerifyTraining compares against it.
		/// </summary>
		double _min_error, _error_limit;
		int _max_training_cycles;

		public NeuralNet()
		{
			_total_layers = 0;
		
			_alpha = .4;
			_learning_rate = .1;
			_theta = .8;
			_phi = .2;
			_K = .025;
			_gain = 1.0;

			_min_error = System.Double.MaxValue;
			_training_iterations = 1;
		}
		/// <summary>
		/// Each entry gives a layer's node count. For {3,5,2}, the input layer gets 3 nodes and the
		/// output layer 2. The loop runs once with i = 2 and puts a 5-node layer at index 1. The
		/// layer array must exist before the Set calls, and the layers before CreateConnections.
		/// </summary>
		public NeuralNet(ref int[] Layer_nodes)
		{
			_total_layers = Layer_nodes.Length;
			_layers = new Layer[_total_layers];
			_min_error = System.Double.MaxValue;
			_training_iterations = 1;

			_alpha = .5;
			_learning_rate = .1;
			_theta = .8;
			_phi = .2;
			_K = .025;
			_gain = 1.0;

			SetInputLayer (new Layer (Layer_nodes[0]));
			SetOutputLayer (new Layer (Layer_nodes[_total_layers - 1]));
			for (int i = 2; i < _total_layers; i++)
			{
				SetHiddenLayer (new Layer (Layer_nodes[i - 1]), i);
			}
			CreateConnections ();
			_eval_r = new double[GetOutputNodes ()];
			_eval_t = new double[GetOutputNodes ()];
			_eval_p = new double[GetOutputNodes ()];
		}

		#region Get/Set
		public double ErrorLimit
		{
			get
			{
				return _error_limit;
			}
			set
			{
				_error_limit = value;
			}
		}
		public int TrainingIterations
		{
			get
			{
				return _training_iterations;
			}
			set
			{
				_training_iterations = value;
			}
		}
		public int MaxTrainingCycles
		{
			get
			{
				return _max_training_cycles;
			}
			set
			{
				_max_training_cycles = value;
			}
		}
		public double LearningRate
		{
			set
			{
				_learning_rate = value;
			}
			get
			{
				return _learning_rate;
			}
		}
		public double SigmoidGain
		{
			set
			{
				_gain = value;
			}
			get
			{
				return _gain;
			}
		}
		public double Momentum
		{
			set
			{
				_alpha = value;
			}
			get
			{
				return _alpha;
			}
		}
		/// <summary>
		/// Smoothing factor for the running average of weight gradients in _adjust_weights. Larger
		/// values weight past cases more.
		/// </summary>
		public double Theta
		{
			set
			{
				_theta = value;
			}
			get
			{
				return _theta;
			}
		}
		/// <summary>
		/// Amount added to a weight's own learning rate when its current and averaged gradients
		/// agree in sign.
		/// </summary>
		public double K
		{
			set
			{
				_K = value;
			}
			get
			{
				return _K;
			}
		}
		/// <summary>
		/// Fraction by which a weight's learning rate shrinks when its current and averaged
		/// gradients disagree in sign.
		/// </summary>
		public double Phi
		{
			set
			{
				_phi = value;
			}
			get
			{
				return _phi;
			}
		}
		#endregion

		public void SetInputLayer (Layer l)
		{
			_layers[0] = l;
			_inputlayer = l;
		}

		public void SetOutputLayer (Layer l)
		{
			_layers[_total_layers - 1] = l;
			_outputlayer = l;
		}

		public void SetHiddenLayer (Layer l, int i)
		{
			_layers[i - 1] = l;
		}

		/// <summary>
		/// For every layer after the input, gives each node j one row per per-weight quantity,
		/// indexed by node k of the previous layer. This fixes the [j][k] layout used by every
		/// training loop.
		/// </summary>
		public void CreateConnections ()
		{
			for (int i = 1; i < _total_layers; i++)
			{
				for (int j = 0; j < _layers[i].Nodes; j++)
				{
					_layers[i].Weight[j] = new double[_layers[i - 1].Nodes];
					_layers[i].WeightSave[j] = new double[_layers[i - 1].Nodes];
					_layers[i].WeightsSumDelta[j] = new double[_layers[i - 1].Nodes];
					_layers[i].LearningRates[j] = new double[_layers[i - 1].Nodes];
					_layers[i].LearningRatesDelta[j] = new double[_layers[i - 1].Nodes];
					_layers[i].LearningRatesDeltaBar[j] = new double[_layers[i - 1].Nodes];
					_layers[i].dWeight[j] = new double[_layers[i - 1].Nodes];
				}
			}
		}
		public int GetOutputNodes ()
		{
			return _outputlayer.Nodes;
		}
		public Layer GetOutputLayer ()
		{
			return _outputlayer;
		}
		public int GetInputNodes ()
		{
			return _inputlayer.Nodes;
		}

		public Layer GetInputLayer ()
		{
			return _inputlayer;
		}

		public int GetLayers ()
		{
			return _total_layers;
		}

		/// <summary>
		/// Indexes at or past the layer count return 0 instead of throwing.
		/// </summary>
		public int GetLayerNodes (int layer_index)
		{
			if (layer_index >= _total_layers)
			{
				return (0);
			}

			return _layers[layer_index].Nodes;
		}

		public void SetTrainingIterations (int iterations)
		{
			_training_iterations = iterations;
		}

		/// <summary>
		/// Must run before training. It resets the best-so-far error so VerifyTraining starts over.
		/// Each weight gets a uniform value in [-1, 1) and its own learning rate equal to the
		/// current LearningRate, and all accumulators are cleared.
		/// </summary>
		public void InitializeWeights ()
		{
			int i, j, k;
			Layer layer, preLayer;
			System.Random r = new System.Random ();

			_min_error = System.Double.MaxValue;
			for (i = 0; i < _total_layers; i++)
			{
				for (j = 0; j < _layers[i].Nodes; j++)
				{
					_layers[i].Activation[j] = _layers[i].Error[j] = 0.0;
				}
			}
			for (i = 1; i < _total_layers; i++)
			{
				layer = _layers[i];
				preLayer = _layers[i - 1];
				for (j = 0; j < layer.Nodes; j++)
				{
					for (k = 0; k < preLayer.Nodes; k++)
					{
						layer.Weight[j][k] = 2.0 * r.NextDouble () - 1.0;
						layer.LearningRates[j][k] = _learning_rate;
						layer.WeightsSumDelta[j][k] = 0.0;
						layer.LearningRatesDelta[j][k] = 0.0;
						layer.LearningRatesDeltaBar[j][k] = 0.0;
						layer.dWeight[j][k] = 0.0;
						layer.WeightSave[j][k] = 0.0;
					}
				}
			}
		}
		/// <summary>
		/// Copies only the first input-layer-count entries. A full case array, inputs followed by
		/// targets, can therefore be passed unchanged.
		/// </summary>
		public void SetInputValues (ref double[] Input)
		{
			for (int i = 0; i < _inputlayer.Nodes; i++)
			{
				_inputlayer.Activation[i] = Input[i];
			}
		}

		public void GetOutputValues (ref double[] Output)
		{
			for (int i = 0; i < _outputlayer.Nodes; i++)
			{
				Output[i] = _outputlayer.Activation[i];
			}
		}

		private void _save_weights ()
		{
			for (int i = 1; i < _total_layers; i++)
			{
				for (int j = 0; j < _layers[i].Nodes; j++)
				{
					for (int k = 0; k < _layers[i - 1].Nodes; k++)
					{
						_layers[i].WeightSave[j][k] = _layers[i].Weight[j][k];
					}
				}
			}
		}

		private void _restore_weights ()
		{
			for (int i = 1; i < _total_layers; i++)
			{
				for (int j = 0; j < _layers[i].Nodes; j++)
				{
					for (int k = 0; k < _layers[i - 1].Nodes; k++)
					{
						_layers[i].Weight[j][k] = _layers[i].WeightSave[j][k];
					}
				}
			}
		}

		/// <summary>
		/// Each node's activation is 1/(1+exp(-gain*sum)) over the weighted activations of the
		/// previous layer. A sum of 0 gives 0.5 for any gain. Layers run in order because each one
		/// reads the freshly computed layer before it.
		/// </summary>
		private void _propagate_net ()
		{
			for (int i = 1; i < _total_layers; i++)
			{
				int j, k;
				Layer layer = _layers[i];
				Layer prelayer = _layers[i - 1];

				for (j = 0; j < layer.Nodes; j++)
				{
					layer.Activation[j] = 0.0;
					for (k = 0; k < prelayer.Nodes; k++)
					{
						layer.Activation[j] += layer.Weight[j][k] * prelayer.Activation[k];

					}
					layer.Activation[j] = 1.0 / (1.0 + Math.Exp (-1.0 * _gain * layer.Activation[j]));
				}
			}
		}

		/// <summary>
		/// Targets sit in the case right after the inputs. With 3 inputs, output 0's target is
		/// Case[3]. For target 1 and output 0.5 with gain 1, the node error is 0.5*0.5*0.5 = 0.125
		/// and _error grows by 0.125.
		/// </summary>
		private void _compute_output_error (ref double[] Case)
		{
			_error = 0;
			for (int i = 0; i < _outputlayer.Nodes; i++)
			{
				double target;
				double output = _outputlayer.Activation[i];
				target = Case[i + _inputlayer.Nodes] - output;
				_outputlayer.Error[i] = target * output * (1.0 - output) * _gain;
				_error += target * target / 2;
			}
		}

		/// <summary>
		/// Works from the output layer back. It must run before _adjust_weights because it reads
		/// the weights as they were during the forward pass. It also adds each node's error and the
		/// activation-times-error gradient into the per-weight accumulators that _adjust_weights
		/// consumes.
		/// </summary>
		private void _backpropagate_net ()
		{
			for (int i = _total_layers - 1; i > 0; i--)
			{
				int j, k;
				double weighted_error;
				Layer layer = _layers[i];
				Layer prelayer = _layers[i - 1];

				for (k = 0; k < prelayer.Nodes; k++)
				{
					weighted_error = 0;
					for (j = 0; j < layer.Nodes; j++)
					{
						weighted_error += layer.Weight[j][k] * layer.Error[j];
						layer.LearningRatesDelta[j][k] += layer.Error[j];
						layer.WeightsSumDelta[j][k] += prelayer.Activation[k] * layer.Error[j];
					}
					// Sigmoid derivative a*(1-a) times gain, applied to the error fed back through
					// the outgoing weights.
					prelayer.Error[k] = weighted_error * (1 - prelayer.Activation[k]) * prelayer.Activation[k] * _gain;
				}
			}
		}

		/// <summary>
		/// Delta-bar-delta update. s compares this step's gradient with the running average of
		/// earlier ones.
		/// </summary>
		private void _adjust_weights ()
		{
			for (int i = 1; i < _total_layers; i++)
			{
				int j, k;
				double s;
				Layer layer = _layers[i];
				Layer prelayer = _layers[i - 1];
		
				for (j = 0; j < layer.Nodes; j++)
				{
					for (k = 0; k < prelayer.Nodes; k++)
					{
						s = layer.LearningRatesDelta[j][k] * layer.LearningRatesDeltaBar[j][k];
						// Opposite signs shrink the rate by phi: 0.1 becomes 0.08 with phi 0.2.
						// Same signs add K: 0.1 becomes 0.125. A zero product leaves the rate as
						// it is.
						if (s < 0.0)
						{
							layer.LearningRates[j][k] -= _phi * layer.LearningRates[j][k];
						}
						else if (s > 0.0)
						{
							layer.LearningRates[j][k] += _K;
						}

						// The step is the per-weight rate times the accumulated gradient, plus
						// alpha times the previous step as momentum.
						layer.dWeight[j][k] = layer.LearningRates[j][k] * layer.WeightsSumDelta[j][k] + _alpha * layer.dWeight[j][k];

						layer.Weight[j][k] += layer.dWeight[j][k];
						layer.WeightsSumDelta[j][k] = 0.0;
						// The average must be updated before LearningRatesDelta is cleared. With
						// theta 0.8, a bar of 0 and a delta of 0.1, the new bar is 0.02.
						layer.LearningRatesDeltaBar[j][k] *= _theta;
						layer.LearningRatesDeltaBar[j][k] += (1.0 - _theta) * layer.LearningRatesDelta[j][k];
						layer.LearningRatesDelta[j][k] = 0.0;
					}
				}
			}
		}

		/// <summary>
		/// Each iteration draws as many cases as the training set holds, at random with
		/// replacement, so some cases can repeat and others be skipped. Weights are adjusted after
		/// every single case. The reported error is the mean over all draws.
		/// </summary>
		public void TrainNet (DataManager dm)
		{
			int i, j, c;
			double[] mapcase = new double[dm.DataColumns];
			System.Random random = new Random ();

			_training_error = 0.0;
			for (j = 0; j < _training_iterations; j++)
			{
				for (i = 0; i < dm.GetTrainingSampleSize (); i++)
				{
					c = random.Next (0, dm.GetTrainingSampleSize ());
					dm.GetTrainingCase (c, ref mapcase);
					SetInputValues (ref mapcase);
					_propagate_net ();
					_compute_output_error (ref mapcase);
					_training_error += _error; 
					_backpropagate_net ();
					_adjust_weights ();
				}
			}
			_training_error = _training_error / (dm.GetTrainingSampleSize () * _training_iterations);
		}
		/// <summary>
		/// Runs the verification cases in order without changing weights. A new lowest average
		/// error is recorded and the weights are copied to WeightSave. If that error is also below
		/// ErrorLimit, Stopped is returned. Otherwise a new best returns SavedWeights and any other
		/// result returns IgnoredWeights.
		/// </summary>
		public TrainingFlags VerifyTraining (DataManager dm, double ErrorLimit)
		{
			int i;
			double[] mapcase = new double[dm.DataColumns];
			_verify_error = 0.0;
			for (i = 0; i < dm.GetVerifySampleSize (); i++)
			{
				dm.GetVerifyCase (i, ref mapcase);
				SetInputValues (ref mapcase);
				_propagate_net ();
				_compute_output_error (ref mapcase);
				_verify_error += _error; 
			}
			_verify_error = _verify_error / dm.GetVerifySampleSize ();

			if (_verify_error < _min_error)
			{
				_min_error = _verify_error;
				_save_weights ();
				if (_verify_error < ErrorLimit)
				{
					_restore_weights ();
					return TrainingFlags.Stopped;
				}
				return TrainingFlags.SavedWeights;
			}
			else
			{
				return TrainingFlags.IgnoredWeights;
			}
		}
		public void QueryNet (ref double[] input, ref double[] output)
		{
			SetInputValues (ref input);
			_propagate_net ();
			GetOutputValues (ref output);
		}
		public double GetTestError ()
		{
			return _verify_error;
		}
		/// <summary>
		/// z = atan(t/sqrt(df)), and the code branches on whether df is odd. df 1, 2 and 3 return
		/// directly. Larger df add fact series terms, with fact taken by integer division: df 8
		/// gives 3 terms and df 7 gives 2.
		/// </summary>
		double prob_t (double t, int df) // Student 's T Distribution ,df - degree freedom, t - two-tail
		{
			double a = 0.36338023;
			int parity, k;
			double z, y1, s, ac, y2, fact, sign, p;

			z = Math.Atan (t / Math.Sqrt (df));
			s = Math.Sin (z); 
			ac = Math.Cos (z);
			parity = df - 2*(df/2);
			if (parity == 0)
			{
				y1 = s;    
				if (df == 2) 
				{
					p = 0.5 * (1 + y1);
					return (p);
				}
				y2 = s;    
				sign = -1;
				k = 0;    
				fact = (df - 2) / 2;
			}
			else
			{
				y1 = z;    
				if (df == 1)
				{
					y1 *= (1.0 - a * parity);
					p = 0.5 * (1 + y1);
					return (p);
				}
				y2 = s * ac;
				y1 += y2;  
				if (df == 3)
				{
					y1 *= (1 - a * parity);
					p = 0.5 * (1 + y1);
					return (p);
				}
				sign = 0.0;
				k = 1;    
				fact = (df - 3) / 2;
			}
			for (int i = 1; i <= fact; i++)
			{
				sign += 2.0;
				k += 2;
				y2 = y2 * ac * ac * sign / k;
				y1 += y2;
			}
			y1 *= 1 - a * parity;
			p = 0.5 * (1 + y1);
			return (p);
		}
		/// <summary>
		/// Restores WeightSave first, so results reflect the last snapshot VerifyTraining saved,
		/// not the latest training step.
		/// </summary>
		public void EvaluateNet (DataManager dm)       // calculates the correlation for each output node
		{
			int i, j, k, l;
			double[] mapcase = new double[dm.DataColumns];
			double[] output;

			_restore_weights ();

			l = dm.GetEvalSampleSize ();
			
			double[][] target = new double[l][];
			double[][] outputs = new double[l][];

			for (j = 0; j < l; j++)
			{
				target[j] = new double[GetOutputNodes ()];
				outputs[j] = new double[GetOutputNodes ()];
			}

			output = new double[GetOutputNodes ()];
			double[] target_mean = new double[GetOutputNodes ()];
			double[] output_mean = new double[GetOutputNodes ()];
			double[] target_variance = new double[GetOutputNodes ()];
			double[] output_variance = new double[GetOutputNodes ()];
			double[] product = new double[GetOutputNodes ()];

			for (j = 0; j < GetOutputNodes (); j++)
			{
				target_mean[j] = 0.0;
				output_mean[j] = 0.0;
				target_variance[j] = 0.0;
				output_variance[j] = 0.0;
				product[j] = 0.0;
			}
			for (i = 0; i < dm.GetEvalSampleSize (); i++)
			{
				dm.GetEvalCase (i, ref mapcase);
				SetInputValues (ref mapcase);
				_propagate_net ();
				GetOutputValues (ref output);
				_compute_output_error (ref mapcase);

				for (j = 0; j < GetOutputNodes (); j++)
				{
					target[i][j] = mapcase[j + GetInputNodes ()];
					outputs[i][j] = output[j];
				}
			}
			for (j = 0; j < l; j++)
			{
				for (k = 0; k < GetOutputNodes (); k++)
				{
					target_mean[k] = target_mean[k] + target[j][k];
					output_mean[k] = output_mean[k] + outputs[j][k];
				}
			}
			for (j = 0; j < GetOutputNodes (); j++)
			{
				target_mean[j] = target_mean[j] / l;
				output_mean[j] = output_mean[j] / l;
			}
			for (j = 0; j < l; j++)                        // calculate variances and product term
			{
				for (k = 0; k < GetOutputNodes (); k++)
				{
					target_variance[k] += (target[j][k] - (target_mean[k])) * (target[j][k] - (target_mean[k])) ;
					output_variance[k] += (outputs[j][k] - (output_mean[k])) * (outputs[j][k] - (output_mean[k])) ;
					product[k] += (target[j][k] - (target_mean[k])) * (outputs[j][k] - (output_mean[k]));
				}
			}
			// For n evaluation cases, df = n - 2. With n = 10 and r = 0.6, t = 0.6*sqrt(8/0.64) ≈
			// 2.12, and p is 1 minus prob_t of |t|.
			double df = l - 2;

			for (j = 0; j < GetOutputNodes (); j++)
			{
				_eval_r[j] = product[j] / Math.Sqrt (target_variance[j] * output_variance[j]);
				// A perfect correlation would divide by zero in the t formula, so it is given the
				// largest double as t and p 0.
				if (_eval_r[j] == 1)
				{
					_eval_t[j] = System.Double.MaxValue;
					_eval_p[j] = 0.0;
				}
				else
				{
					_eval_t[j] = _eval_r[j] * Math.Sqrt (df / (1.0 - _eval_r[j] * _eval_r[j]));
					_eval_p[j] = 1.0 - prob_t (Math.Sqrt (_eval_t[j] * _eval_t[j]), (int)df);
				}
			}
		}
		/// <summary>
		/// The field order here is the file format, and LoadNet reads it back in exactly this
		/// sequence. Adding or reordering a write needs the same change there.
		/// </summary>
		public bool SaveNetState (string filename)
		{
			int l, j, x, k;
			Layer layer, prelayer;

			// The using declaration closes the file also when a write throws.
			using FileStream outfile = new System.IO.FileStream (filename, FileMode.Create);
			if (outfile == null)
			{
				return (false);
			}

			BinaryWriter writer = new BinaryWriter (outfile);
			if (writer == null)
			{
				outfile.Close ();
				return (false);
			}

			// Four-character tag that LoadNet checks before it reads any values.
			char[] header = { 'N', 'N', 'E', 'T' };
			writer.Write (header);

			writer.Write (_alpha);
			writer.Write (_learning_rate);
			writer.Write (_gain);
			writer.Write (_phi);
			writer.Write (_theta);
			writer.Write (_K);
			writer.Write (_error);

			writer.Write ( _total_layers);

			for (l = 0; l < _total_layers; l++)
			{
				writer.Write (_layers[l].Nodes);
			}

			for (l = 0; l < _total_layers; l++)
			{
				for (k = 0; k < _layers[l].Nodes; k++)
				{
					writer.Write (_layers[l].Activation[k]);
					writer.Write (_layers[l].Error[k]);
				}
			}

			for (l = 1; l < _total_layers; l++)
			{
				layer = _layers[l];
				prelayer = _layers[l - 1];
				for (j = 0; j < layer.Nodes; j++)
				{
					for (x = 0; x < prelayer.Nodes; x++)
					{
						writer.Write (layer.Weight[j][x]);
						writer.Write (layer.WeightSave[j][x]);
						writer.Write (layer.LearningRates[j][x]);
						writer.Write (layer.WeightsSumDelta[j][x]);
						writer.Write (layer.LearningRatesDelta[j][x]);
						writer.Write (layer.LearningRatesDeltaBar[j][x]);
						writer.Write (layer.dWeight[j][x]);
					}
				}
			}
			// write data tags for Network Output

			for (k = 0; k < _outputlayer.Nodes; k++)
			{
				// Labels go through BinaryWriter.Write(string), which writes a length prefix and
				// throws on null. Output-layer tags come before input-layer tags.
				writer.Write (_outputlayer.NodeLabels[k]);
				writer.Write (_outputlayer.NodeMaximums[k]);
				writer.Write (_outputlayer.NodeMinimums[k]);
			}

			for (k = 0; k < _inputlayer.Nodes; k++)
			{
				writer.Write (_inputlayer.NodeLabels[k]);
				writer.Write (_inputlayer.NodeMaximums[k]);
				writer.Write (_inputlayer.NodeMinimums[k]);
			}

			writer.Close ();
			outfile.Close ();

			return (true);
		}
		/// <summary>
		/// Replaces every layer with new ones sized from the file and rebuilds the weight arrays
		/// through CreateConnections before filling them. A header mismatch returns false before
		/// any field changes. _min_error and the training settings on this object are not read from
		/// the file.
		/// </summary>
		public bool LoadNet (string filename)
		{
			char[] header = { 'N', 'N', 'E', 'T' };
			int dim, l, j, x, k;
			Layer layer, prelayer;
			BinaryReader reader;

			// The using declaration closes the file also when a read throws.
			using FileStream infile = new System.IO.FileStream (filename, FileMode.Open, FileAccess.Read);
			if (infile == null)
			{
				return (false);
			}

			reader = new BinaryReader (infile);
			if (reader == null)
			{
				infile.Close ();
				return (false);
			}

			char[] header_test = reader.ReadChars (4);
			for (k = 0; k < 4; k++)
			{
				if (header_test[k] != header[k])
				{
					reader.Close ();
					infile.Close ();
					return (false);
				}
			}
			_alpha = reader.ReadDouble ();
			_learning_rate = reader.ReadDouble ();
			_gain = reader.ReadDouble ();
			_phi = reader.ReadDouble ();
			_theta = reader.ReadDouble ();
			_K = reader.ReadDouble ();
			_error = reader.ReadDouble ();

			_total_layers = reader.ReadInt32 ();
			_layers = new Layer[_total_layers];

			for (k = 0; k < _total_layers; k++)
			{
				dim = reader.ReadInt32 ();
				_layers[k] = new Layer (dim);
			}
			_inputlayer = _layers[0];
			// Both references must point into the new layer array, because the tag loops below and
			// GetOutputNodes use them.
			_outputlayer = _layers[_total_layers - 1];

			for (l = 0; l < _total_layers; l++)
			{
				for (k = 0; k < _layers[l].Nodes; k++)
				{
					_layers[l].Activation[k] = reader.ReadDouble (); 
					_layers[l].Error[k] = reader.ReadDouble (); 
				}
			}
			CreateConnections (); // create array for weights

			for (l = 1; l < _total_layers; l++)
			{
				layer = _layers[l];
				prelayer = _layers[l - 1];
				for (j = 0; j < layer.Nodes; j++)
				{
					for (x = 0; x < prelayer.Nodes; x++)
					{
						layer.Weight[j][x] = reader.ReadDouble (); 
						layer.WeightSave[j][x] = reader.ReadDouble (); 
						layer.LearningRates[j][x] = reader.ReadDouble (); 
						layer.WeightsSumDelta[j][x] = reader.ReadDouble (); 
						layer.LearningRatesDelta[j][x] = reader.ReadDouble (); 
						layer.LearningRatesDeltaBar[j][x] = reader.ReadDouble ();
						layer.dWeight[j][x] = reader.ReadDouble ();
					}
				}
			}
			// read data tags for Network Output

			for (k = 0; k < _outputlayer.Nodes; k++)
			{
				_outputlayer.NodeLabels[k] = reader.ReadString (); 
				_outputlayer.NodeMaximums[k] = reader.ReadDouble (); 
				_outputlayer.NodeMinimums[k] = reader.ReadDouble (); 
			}
			for (k = 0; k < _inputlayer.Nodes; k++)
			{
				_inputlayer.NodeLabels[k] = reader.ReadString (); 
				_inputlayer.NodeMaximums[k] = reader.ReadDouble (); 
				_inputlayer.NodeMinimums[k] = reader.ReadDouble (); 
			}

			// Resized because the loaded output layer can differ in node count from the previous
			// one.
			_eval_r = new double[GetOutputNodes ()];
			_eval_t = new double[GetOutputNodes ()];
			_eval_p = new double[GetOutputNodes ()];

			reader.Close ();
			infile.Close ();

			return (true);
		}
	}
}
