// Stand-in for the vvvv (beta) host program: it creates one node, hands it its pins, raises a
// pin's Updated event when its caller sets the pin, and evaluates the node. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;

namespace VVVV.Hosting
{
	public class PluginHost : IPluginHost2
	{
		public class NodeIn : INodeIn
		{
			public string Name;
			public Guid[] SubType;

			public void SetSubType(Guid[] guids, string friendlyName) { SubType = guids; }
		}

		readonly Dictionary<string, IList> pins = new Dictionary<string, IList>();
		readonly List<IList> inputs = new List<IList>();

		/// <summary>The input pins the node made through CreateNodeInput, in the order made.</summary>
		public readonly List<NodeIn> NodeInputs = new List<NodeIn>();

		public readonly object Node;

		/// <summary>Creates the node through its [ImportingConstructor], then fills its pin fields.</summary>
		public PluginHost(Type nodeType)
		{
			ConstructorInfo constructor = nodeType.GetConstructors().Single(c => c.IsDefined(typeof(ImportingConstructorAttribute)));
			object[] arguments = constructor.GetParameters()
				.Select(p => p.ParameterType == typeof(IPluginHost2) ? this : MakePin(p.ParameterType, p.GetCustomAttribute<InputAttribute>().Name, true))
				.ToArray();
			Node = constructor.Invoke(arguments);
			foreach (FieldInfo field in nodeType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				InputAttribute input = field.GetCustomAttribute<InputAttribute>();
				OutputAttribute output = field.GetCustomAttribute<OutputAttribute>();
				if (input != null || output != null)
					field.SetValue(Node, MakePin(field.FieldType, input != null ? input.Name : output.Name, input != null));
			}
		}

		object MakePin(Type spreadType, string name, bool isInput)
		{
			IList pin = (IList)Activator.CreateInstance(typeof(Pin<>).MakeGenericType(spreadType.GetGenericArguments()[0]));
			pins[name] = pin;
			if (isInput) inputs.Add(pin);
			return pin;
		}

		public Pin<T> GetPin<T>(string name)
		{
			return (Pin<T>)pins[name];
		}

		/// <summary>Sets a pin's slices and raises its Updated event.</summary>
		public void Set<T>(string name, params T[] slices)
		{
			Pin<T> pin = GetPin<T>(name);
			pin.Clear();
			pin.AddRange(slices);
			pin.RaiseUpdated();
		}

		public void Evaluate()
		{
			((IPluginEvaluate)Node).Evaluate(inputs.Max(p => p.Count));
		}

		public void CreateNodeInput(string name, TSliceMode sliceMode, TPinVisibility visibility, out INodeIn pin)
		{
			NodeIn nodeIn = new NodeIn { Name = name };
			NodeInputs.Add(nodeIn);
			pin = nodeIn;
		}

		public void DeletePin(INodeIn pin)
		{
			NodeInputs.Remove((NodeIn)pin);
		}
	}
}
