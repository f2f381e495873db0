/*
 * Publishes a single NodeLinkInternal object on its output every frame and keeps a row of
 * NodeLink-typed input pins whose number follows the "Input Count" pin. The constructor sets that
 * count to 2 and builds the pins at once. Later changes arrive through the pin's Updated event,
 * which rebuilds the row only when the requested count differs from the number of pins held in
 * inpPins.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;


using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using SlimDX.Direct3D9;

namespace ObjFile
{
    [PluginInfo(Name = "NodeLink", Category = "VVVVjs", Shortcut = "",
                Author = "Sample Author", Help = "", AutoEvaluate = true, Version = "")]
    public class NodeLink : IPluginEvaluate, IDisposable
    {
        IPluginHost2 plHost;
        //input pins
        Pin<int> inpCountIn;

        //output pins
        [Output("NodeLink", IsSingle = true)]
        Pin<NodeLinkInternal> intLinkOut;
        /// <summary>
        /// The same instance is written to the output on every Evaluate, so downstream nodes always
        /// receive one unchanging object.
        /// </summary>
        NodeLinkInternal nodeLink = new NodeLinkInternal();

        //input nodes
        List<INodeIn> inpPins = new List<INodeIn>();

        [ImportingConstructor()]
        public NodeLink(IPluginHost2 pluginHost, [Input("Input Count", IsSingle = true, AsInt = true)] Pin<int> inpCountInPin)
        {
            plHost = pluginHost;
            inpCountIn = inpCountInPin;
            inpCountIn.Updated += inpCountIn_Updated;

            // Seeding the count with 2 before UpdateInputPins runs means a new node starts with
            // two link inputs.
            inpCountInPin.SliceCount = 1;
            inpCountInPin[0] = 2;


            UpdateInputPins();
        }


        void inpCountIn_Updated(object sender, EventArgs args)
        {
            if (inpCountIn[0] != inpPins.Count)
            {
                UpdateInputPins();
            }
        }



        public void Dispose()
        {
        }

        public void Evaluate(int SpreadMax)
        {
            intLinkOut[0] = nodeLink;
        }


        private void UpdateInputPins()
        {
            Type nodeLinkType = typeof(NodeLinkInternal);

            int newCount = inpCountIn[0];
            if (newCount != inpPins.Count)
            {
                if (inpPins.Count < newCount)
                {
                    int addCount = newCount - inpPins.Count;
                    for (int i = 0; i < addCount; i++)
                    {
                        INodeIn tempSpread;
                        // Pins are numbered from 1 in creation order, so growing from 2 to 3 adds
                        // "NodeLink 3".
                        plHost.CreateNodeInput("NodeLink " + (inpPins.Count + 1).ToString(), TSliceMode.Single,
                                               TPinVisibility.True, out tempSpread);
                        // The subtype is the GUID of NodeLinkInternal, which ties these inputs to
                        // the type this node outputs.
                        tempSpread.SetSubType(new Guid[] { nodeLinkType.GUID }, "NodeLink");
                        inpPins.Add(tempSpread);
                    }
                }
                else
                {
                    int removeCount = inpPins.Count - newCount;
                    // Pins are removed from the end, so the lower-numbered pins keep their names.
                    // The Count guard bounds a negative request: for -1 with 2 pins, removeCount
                    // is 3, but the loop stops once both pins are gone.
                    for (int i = 0; i < removeCount && inpPins.Count > 0; i++)
                    {
                        int index = inpPins.Count - 1;
                        plHost.DeletePin(inpPins[index]);
                        inpPins.RemoveAt(index);
                    }
                }
            }
        }
    }

    public class NodeLinkInternal
    {
        internal string pLinkName = "Link";
    }
}
