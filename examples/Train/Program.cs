using System;
using System.IO;
using NxNet_V2;

namespace Train
{
    /* Trains a network on a data file: Train <data file> [number of output columns, default 1]
     * The first column is the row key; the last columns are the outputs, the others the inputs. */
    class Program
    {
        static int Main(string[] args)
        {
            string file = Path.GetFullPath(args[0]);
            int outputs = args.Length > 1 ? int.Parse(args[1]) : 1;

            //Load the first table of the data source, normalised and split 60/20/20
            DataManager dm = new DataManager();
            if (!dm.InitiatiseConnection(file) || !dm.IdentifyDataSourceTables()) return 1;
            Console.WriteLine("Tables: " + string.Join(", ", dm.DataSourceTableNames));
            if (!dm.Initialise(dm.DataSourceTableNames[0], true, 60, 20, 20)) return 1;
            Console.WriteLine("Cases: {0} (training {1}, verify {2}, evaluation {3})", dm.Cases,
                dm.GetTrainingSampleSize(), dm.GetVerifySampleSize(), dm.GetEvalSampleSize());

            //One hidden layer; input and output nodes take their column's name and bounds
            int inputs = dm.DataColumns - outputs;
            int[] nodes = { inputs, 2 * dm.DataColumns, outputs };
            NeuralNet net = new NeuralNet(ref nodes);
            for (int i = 0; i < dm.DataColumns; i++)
            {
                Layer layer = i < inputs ? net.GetInputLayer() : net.GetOutputLayer();
                int node = i < inputs ? i : i - inputs;
                layer.SetNodeLabel(dm.Tables[0].Columns[i + 1].ColumnName, node);
                layer.NodeMaximums[node] = dm.Max(i);
                layer.NodeMinimums[node] = dm.Min(i);
            }
            net.MaxTrainingCycles = 2000;
            net.InitializeWeights();

            //Train until the verify error falls under the limit
            NeuralNet.TrainingFlags flag = NeuralNet.TrainingFlags.SavedWeights;
            int cycles = 0;
            while (flag != NeuralNet.TrainingFlags.Stopped && cycles < net.MaxTrainingCycles)
            {
                net.TrainNet(dm);
                flag = net.VerifyTraining(dm, 0.001);
                cycles++;
            }
            Console.WriteLine("Training: {0} cycles, {1}, test error {2:F5}", cycles, flag, net.GetTestError());

            net.EvaluateNet(dm);
            for (int j = 0; j < outputs; j++)
                Console.WriteLine("{0}: r = {1:F4}, t = {2:F3}, p = {3:G3}", net.GetOutputLayer().GetLabel(j),
                    net._eval_r[j], net._eval_t[j], net._eval_p[j]);

            //Save the net beside the data, load it again and query it with the first evaluation case
            string saved = Path.ChangeExtension(file, ".nnet");
            net.SaveNetState(saved);
            NeuralNet loaded = new NeuralNet();
            if (!loaded.LoadNet(saved)) return 1;
            double[] evalCase = new double[dm.DataColumns];
            double[] answer = new double[outputs];
            dm.GetEvalCase(0, ref evalCase);
            loaded.QueryNet(ref evalCase, ref answer);
            Layer output = loaded.GetOutputLayer();
            for (int j = 0; j < outputs; j++)
                Console.WriteLine("{0}: net {1:F2}, target {2:F2}", output.GetLabel(j),
                    dm.ScaleValue(answer[j], output.NodeMaximums[j], output.NodeMinimums[j]),
                    dm.ScaleValue(evalCase[inputs + j], dm.Max(inputs + j), dm.Min(inputs + j)));
            return 0;
        }
    }
}
