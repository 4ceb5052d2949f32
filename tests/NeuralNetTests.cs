/*
 * Tests NeuralNet both on hand-set weights and on the generated table from DataManagerTests.
 * HandWeightedNet fixes a {2, 2, 1} net whose answer can be worked out by hand, and it serves both
 * the forward-pass check and the save-and-load round trip. Trained runs a train-then-verify loop
 * and is shared by the training and evaluation tests. The private prob_t is reached through
 * reflection and checked against points of Student's t.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace NxNet_V2.Tests
{
    public class NeuralNetTests
    {
        /// <summary>
        /// This reference activation computes the expected answer independently of the net.
        /// </summary>
        static double Logistic(double x) { return 1.0 / (1.0 + Math.Exp(-x)); }

        // A {2, 2, 1} net whose weights are set by hand; the hidden layer is put in through
        // SetHiddenLayer so that its public Weight arrays can be reached.
        static NeuralNet HandWeightedNet()
        {
            int[] nodes = { 2, 2, 1 };
            NeuralNet net = new NeuralNet(ref nodes);
            Layer hidden = new Layer(2);
            net.SetHiddenLayer(hidden, 2);
            net.CreateConnections();
            // Weight[j] holds node j's weights over the previous layer's nodes, in input order;
            // the expected value below has no bias term.
            hidden.Weight[0] = new double[] { 0.5, -1.0 };
            hidden.Weight[1] = new double[] { 1.5, 0.25 };
            net.GetOutputLayer().Weight[0] = new double[] { -2.0, 3.0 };
            return net;
        }

        [Fact]
        public void QueryNetAnswersTheLogisticOfTheWeightedSumsLayerByLayer()
        {
            NeuralNet net = HandWeightedNet();
            double[] input = { 0.2, 0.7 };
            double[] output = new double[1];

            net.QueryNet(ref input, ref output);

            // With input (0.2, 0.7): h0 = Logistic(-0.6) ≈ 0.354, h1 = Logistic(0.475) ≈ 0.617,
            // and output = Logistic(1.141) ≈ 0.758.
            double h0 = Logistic(0.5 * 0.2 - 1.0 * 0.7);
            double h1 = Logistic(1.5 * 0.2 + 0.25 * 0.7);
            Assert.Equal(Logistic(-2.0 * h0 + 3.0 * h1), output[0], 12);
        }

        [Fact]
        public void SavedStateLoadsIntoANewNetThatAnswersAlike()
        {
            NeuralNet saved = HandWeightedNet();
            string[] labels = { "x", "y", "z" };
            for (int i = 0; i < 2; i++)
            {
                saved.GetInputLayer().SetNodeLabel(labels[i], i);
                // The inputs get maxima 10 and 11 and minima 0 and -1, and the output gets 42 and
                // 7, so distinct values reveal swapped or lost bounds after loading.
                saved.GetInputLayer().NodeMaximums[i] = 10 + i;
                saved.GetInputLayer().NodeMinimums[i] = -i;
            }
            saved.GetOutputLayer().SetNodeLabel(labels[2], 0);
            saved.GetOutputLayer().NodeMaximums[0] = 42;
            saved.GetOutputLayer().NodeMinimums[0] = 7;
            string file = Path.GetTempFileName();
            try
            {
                Assert.True(saved.SaveNetState(file));
                NeuralNet loaded = new NeuralNet();
                Assert.True(loaded.LoadNet(file));

                Assert.Equal(saved.GetLayers(), loaded.GetLayers());
                for (int l = 0; l < saved.GetLayers(); l++)
                    Assert.Equal(saved.GetLayerNodes(l), loaded.GetLayerNodes(l));
                Layer[] before = { saved.GetInputLayer(), saved.GetOutputLayer() };
                Layer[] after = { loaded.GetInputLayer(), loaded.GetOutputLayer() };
                for (int l = 0; l < 2; l++)
                {
                    Assert.Equal(before[l].NodeLabels, after[l].NodeLabels);
                    Assert.Equal(before[l].NodeMaximums, after[l].NodeMaximums);
                    Assert.Equal(before[l].NodeMinimums, after[l].NodeMinimums);
                }
                double[] input = { 0.9, 0.1 };
                double[] expected = new double[1], actual = new double[1];
                saved.QueryNet(ref input, ref expected);
                loaded.QueryNet(ref input, ref actual);
                // The answers are compared without tolerance, so the weights must load back as the
                // very same doubles.
                Assert.Equal(expected[0], actual[0]);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void LoadNetRefusesAFileWithoutTheHeader()
        {
            string file = Path.GetTempFileName();
            try
            {
                // LoadNet must return false for content that doesn't begin with the net file's
                // header.
                File.WriteAllText(file, "NOPE and more");
                Assert.False(new NeuralNet().LoadNet(file));
            }
            finally { File.Delete(file); }
        }

        const double ErrorLimit = 0.002;

        // Trains a {2, 4, 1} net on the normalised table, cycle by cycle, until VerifyTraining stops it.
        static NeuralNet Trained(DataManager dm)
        {
            // The net has two inputs, x1 and x2, and one output, y.
            int[] nodes = { dm.DataColumns - 1, 4, 1 };
            NeuralNet net = new NeuralNet(ref nodes);
            net.InitializeWeights();
            // On fresh weights VerifyTraining reports SavedWeights; called again with no training
            // in between, it reports IgnoredWeights.
            Assert.Equal(NeuralNet.TrainingFlags.SavedWeights, net.VerifyTraining(dm, 0.0));
            double first = net.GetTestError();
            Assert.Equal(NeuralNet.TrainingFlags.IgnoredWeights, net.VerifyTraining(dm, 0.0));
            NeuralNet.TrainingFlags flag = NeuralNet.TrainingFlags.SavedWeights;
            // The 3000-cycle cap turns a net that never reaches ErrorLimit into a failed assertion
            // below, rather than an endless loop.
            for (int cycle = 0; cycle < 3000 && flag != NeuralNet.TrainingFlags.Stopped; cycle++)
            {
                net.TrainNet(dm);
                flag = net.VerifyTraining(dm, ErrorLimit);
            }
            Assert.Equal(NeuralNet.TrainingFlags.Stopped, flag);
            // Stopping must come from the error falling under the limit and below the error of the
            // untrained weights.
            Assert.True(net.GetTestError() < ErrorLimit && net.GetTestError() < first);
            return net;
        }

        [Fact]
        public void TrainingLowersTheTestErrorUntilVerifyTrainingStopsIt()
        {
            Trained(DataManagerTests.Loaded(DataManagerTests.WriteData("data.csv"), true));
        }

        [Fact]
        public void EvaluateNetFindsAStrongSignificantCorrelation()
        {
            DataManager dm = DataManagerTests.Loaded(DataManagerTests.WriteData("data.csv"), true);
            NeuralNet net = Trained(dm);

            net.EvaluateNet(dm);

            double r = net._eval_r[0];
            Assert.InRange(r, 0.9, 1.0);
            // The t statistic is r * sqrt(df / (1 - r^2)) with df = 18, which is the 20 evaluation
            // cases less 2; r = 0.99 gives about 29.8.
            Assert.Equal(r * Math.Sqrt(18 / (1 - r * r)), net._eval_t[0], 9);
            Assert.InRange(net._eval_p[0], 0.0, 1e-6);
        }

        [Fact]
        public void ProbTMatchesStudentTTableForEvenAndOddDegreesOfFreedom()
        {
            // prob_t is private, so it is looked up by reflection as a non-public instance method.
            MethodInfo probT = typeof(NeuralNet).GetMethod("prob_t", BindingFlags.NonPublic | BindingFlags.Instance);
            NeuralNet net = new NeuralNet();
            // One-sided 95% and 99.5% points of Student's t for 1 to 6 and 10 degrees of freedom.
            double[,] table = { { 1, 6.314, 63.657 }, { 2, 2.920, 9.925 }, { 3, 2.353, 5.841 }, { 4, 2.132, 4.604 },
                                { 5, 2.015, 4.032 }, { 6, 1.943, 3.707 }, { 10, 1.812, 3.169 } };
            for (int i = 0; i < table.GetLength(0); i++)
            {
                // df is boxed as an int, because Invoke doesn't convert a boxed double to an int
                // parameter.
                object df = (int)table[i, 0];
                // At each one-sided point prob_t must return 0.95 or 0.995 to three places; the
                // rows cover both odd and even degrees of freedom.
                Assert.Equal(0.95, (double)probT.Invoke(net, new[] { table[i, 1], df }), 3);
                Assert.Equal(0.995, (double)probT.Invoke(net, new[] { table[i, 2], df }), 3);
            }
        }
    }
}
