// Stand-in for SlimDX (SlimDX and SlimDX.Direct3D9): vectors, and a mesh that only holds the
// vertex, index and attribute data written into it. Nothing is drawn; Device is empty.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SlimDX
{
	public struct Vector2
	{
		public float X;
		public float Y;

		public Vector2(float x, float y) { X = x; Y = y; }
	}

	public struct Vector3
	{
		public float X;
		public float Y;
		public float Z;

		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
	}

	/// <summary>Reads and writes structs as their bytes, in order, over a locked buffer.</summary>
	public class DataStream
	{
		readonly byte[] buffer;
		int position;

		internal DataStream(byte[] buffer) { this.buffer = buffer; }

		public void Write<T>(T value) where T : struct
		{
			MemoryMarshal.Write(buffer.AsSpan(position), in value);
			position += Unsafe.SizeOf<T>();
		}

		public T Read<T>() where T : struct
		{
			T value = MemoryMarshal.Read<T>(buffer.AsSpan(position));
			position += Unsafe.SizeOf<T>();
			return value;
		}
	}
}

namespace SlimDX.Direct3D9
{
	public class Device
	{
	}

	[Flags]
	public enum MeshFlags { Managed = 1, Use32Bit = 2 }

	public enum LockFlags { Discard, ReadOnly }

	public enum DeclarationType { Float2, Float3, Unused }

	public enum DeclarationMethod { Default }

	public enum DeclarationUsage { Position, Normal, TextureCoordinate }

	public struct VertexElement
	{
		public static readonly VertexElement VertexDeclarationEnd = new VertexElement(255, 0, DeclarationType.Unused, DeclarationMethod.Default, 0, 0);

		public short Offset;
		public DeclarationType Type;

		public VertexElement(short stream, short offset, DeclarationType type, DeclarationMethod method, DeclarationUsage usage, byte usageIndex)
		{
			Offset = offset;
			Type = type;
		}
	}

	public struct AttributeRange
	{
		public int FaceStart;
		public int FaceCount;
		public int VertexStart;
		public int VertexCount;
	}

	public class Mesh
	{
		readonly byte[] vertices;
		readonly byte[] indices;
		AttributeRange[] attributes = new AttributeRange[0];

		public Mesh(Device device, int faceCount, int vertexCount, MeshFlags flags, VertexElement[] elements)
		{
			FaceCount = faceCount;
			VertexCount = vertexCount;
			int stride = 0;
			foreach (VertexElement element in elements)
			{
				// Only Float3 (12 bytes) and Float2 (8 bytes) add to the stride here and other
				// types count as 0, unlike Direct3D, which sizes every declaration type.
				int size = element.Type == DeclarationType.Float3 ? 12 : element.Type == DeclarationType.Float2 ? 8 : 0;
				stride = Math.Max(stride, element.Offset + size);
			}
			vertices = new byte[vertexCount * stride];
			indices = new byte[faceCount * 3 * ((flags & MeshFlags.Use32Bit) != 0 ? 4 : 2)];
		}

		public int FaceCount { get; private set; }
		public int VertexCount { get; private set; }

		/// <summary>
		/// Lock flags are ignored, and every lock gives a new stream at offset 0 over the same
		/// array; unlocking does nothing.
		/// </summary>
		public DataStream LockVertexBuffer(LockFlags flags) { return new DataStream(vertices); }
		public DataStream LockIndexBuffer(LockFlags flags) { return new DataStream(indices); }
		public void UnlockVertexBuffer() { }
		public void UnlockIndexBuffer() { }

		public void SetAttributeTable(AttributeRange[] table) { attributes = table; }
		public AttributeRange[] GetAttributeTable() { return attributes; }
	}
}
