using System;
using System.IO;
using Xunit;

namespace NxNet_V2.Tests
{
    public class NeuralNetTests
    {
        static double Logistic(double x) { return 1.0 / (1.0 + Math.Exp(-x)); }

        // A {2, 2, 1} net whose weights are set by hand; the hidden layer is put in through
        // SetHiddenLayer so that its public Weight arrays can be reached.
        static NeuralNet HandWeightedNet(out Layer hidden)
        {
            int[] nodes = { 2, 2, 1 };
            NeuralNet net = new NeuralNet(ref nodes);
            hidden = new Layer(2);
            net.SetHiddenLayer(hidden, 2);
            net.CreateConnections();
            hidden.Weight[0] = new double[] { 0.5, -1.0 };
            hidden.Weight[1] = new double[] { 1.5, 0.25 };
            net.GetOutputLayer().Weight[0] = new double[] { -2.0, 3.0 };
            return net;
        }

        [Fact]
        public void QueryNetAnswersTheLogisticOfTheWeightedSumsLayerByLayer()
        {
            Layer hidden;
            NeuralNet net = HandWeightedNet(out hidden);
            double[] input = { 0.2, 0.7 };
            double[] output = new double[1];

            net.QueryNet(ref input, ref output);

            double h0 = Logistic(0.5 * 0.2 - 1.0 * 0.7);
            double h1 = Logistic(1.5 * 0.2 + 0.25 * 0.7);
            Assert.Equal(Logistic(-2.0 * h0 + 3.0 * h1), output[0], 12);
        }

        [Fact]
        public void SavedStateLoadsIntoANewNetThatAnswersAlike()
        {
            Layer hidden;
            NeuralNet saved = HandWeightedNet(out hidden);
            string[] labels = { "x", "y", "z" };
            for (int i = 0; i < 2; i++)
            {
                saved.GetInputLayer().SetNodeLabel(labels[i], i);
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
                File.WriteAllText(file, "NOPE and more");
                Assert.False(new NeuralNet().LoadNet(file));
            }
            finally { File.Delete(file); }
        }
    }
}
