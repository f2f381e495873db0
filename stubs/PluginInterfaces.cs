// Stand-in for vvvv (beta)'s plugin interfaces (VVVV.PluginInterfaces.V1, V2 and V2.EX9): only
// what the nodes in src/ and the stand-in host use. Written from its callers; nothing is drawn.
using System;
using System.Collections.Generic;
using SlimDX.Direct3D9;

namespace VVVV.PluginInterfaces.V1
{
	public enum TSliceMode { Single }

	public enum TPinVisibility { True }

	public interface INodeIn
	{
		void SetSubType(Guid[] guids, string friendlyName);
	}

	public interface IPluginHost
	{
		void CreateNodeInput(string name, TSliceMode sliceMode, TPinVisibility visibility, out INodeIn pin);
		void DeletePin(INodeIn pin);
	}

	public class PinConnectionEventArgs : EventArgs
	{
	}
}

namespace VVVV.PluginInterfaces.V2
{
	[AttributeUsage(AttributeTargets.Class)]
	public class PluginInfoAttribute : Attribute
	{
		public string Name { get; set; }
		public string Category { get; set; }
		public string Shortcut { get; set; }
		public string Author { get; set; }
		public string Help { get; set; }
		public bool AutoEvaluate { get; set; }
		public string Version { get; set; }
	}

	public enum StringType { Filename }

	public enum PinVisibility { OnlyInspector }

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
	public class InputAttribute : Attribute
	{
		public InputAttribute(string name) { Name = name; }
		public string Name { get; private set; }
		public StringType StringType { get; set; }
		public string FileMask { get; set; }
		public bool IsSingle { get; set; }
		public bool IsBang { get; set; }
		public bool AsInt { get; set; }
		public double MinValue { get; set; }
		public double MaxValue { get; set; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class OutputAttribute : Attribute
	{
		public OutputAttribute(string name) { Name = name; }
		public string Name { get; private set; }
		public bool IsSingle { get; set; }
		public PinVisibility Visibility { get; set; }
	}

	public interface IPluginEvaluate
	{
		void Evaluate(int SpreadMax);
	}

	public interface IPluginHost2 : V1.IPluginHost
	{
	}

	public interface ISpread<T>
	{
		int SliceCount { get; set; }
		T this[int index] { get; set; }
	}

	public delegate void PinUpdatedEventHandler(object sender, EventArgs args);

	/// <summary>A pin's slices, starting with one; the host raises Updated when it sets them.</summary>
	public class Pin<T> : List<T>, ISpread<T>
	{
		public event PinUpdatedEventHandler Updated;

		public Pin() { Add(default(T)); }

		public int SliceCount
		{
			get { return Count; }
			set
			{
				if (value < Count) RemoveRange(value, Count - value);
				while (Count < value) Add(default(T));
			}
		}

		internal void RaiseUpdated()
		{
			if (Updated != null) Updated(this, EventArgs.Empty);
		}
	}
}

namespace VVVV.PluginInterfaces.V2.EX9
{
	/// <summary>
	/// A node with a mesh output. The host asks GetMesh for a device's mesh: CreateMesh makes it
	/// when the device has none since the last Reinitialize(), then UpdateMesh is called on it.
	/// </summary>
	public abstract class DXMeshOutPluginBase
	{
		readonly Dictionary<Device, Mesh> meshes = new Dictionary<Device, Mesh>();

		protected DXMeshOutPluginBase(IPluginHost2 host)
		{
		}

		protected abstract Mesh CreateMesh(Device device);

		protected abstract void UpdateMesh(Mesh mesh);

		// Drops the meshes made so far; one that CreateMesh returns after this call is kept.
		protected void Reinitialize()
		{
			meshes.Clear();
		}

		public Mesh GetMesh(Device device)
		{
			Mesh mesh;
			if (!meshes.TryGetValue(device, out mesh))
			{
				mesh = CreateMesh(device);
				meshes[device] = mesh;
			}
			UpdateMesh(mesh);
			return mesh;
		}
	}
}
