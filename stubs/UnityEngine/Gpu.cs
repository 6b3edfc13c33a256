// A stand-in for the Unity engine, written from this project's calls: the GPU types that
// RecalculateNormalsGPU and RecalculateTangentsGPU use. There is no GPU here; for now these only
// compile and keep what they are given. Loading NormalsTangentsGPU.compute comes with the GPU work.
using System;

namespace UnityEngine
{
	/// <summary>A compute shader asset; only Resources.Load hands one out.</summary>
	public sealed class ComputeShader : Object
	{
		internal ComputeShader() { }

		/// <summary>No kernels are known yet, so every name gives -1.</summary>
		public int FindKernel(string name) => -1;

		public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { }
		public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) { }
		public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
	}

	/// <summary>A GPU buffer of count elements of stride bytes.</summary>
	public sealed class ComputeBuffer
	{
		public ComputeBuffer(int count, int stride)
		{
			_count = count;
			_stride = stride;
		}

		readonly int _count;
		readonly int _stride;
		Array _data;

		public void SetData(Array data) { _data = data; }
		public void Release() { _data = null; }
	}

	/// <summary>A mesh vertex buffer on the GPU; only passed on to ComputeShader.SetBuffer.</summary>
	public sealed class GraphicsBuffer { }

	public sealed class Resources
	{
		/// <summary>No asset can be loaded yet, so this gives null, as for a missing asset.</summary>
		public static T Load<T>(string path) where T : Object => null;
	}
}

namespace UnityEngine.Rendering
{
	/// <summary>Declared only so that `using UnityEngine.Rendering;` resolves; nothing here is called.</summary>
	internal static class RenderingNamespace { }
}
