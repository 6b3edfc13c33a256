// A stand-in for the Unity engine, written from this project's calls (RecalculateNormalsGPU and
// RecalculateTangentsGPU): ComputeShader, ComputeBuffer, GraphicsBuffer and Resources. The GPU is a
// device, so no kernel runs here: buffers keep what is set into them, the shader keeps what is bound
// and dispatched, for the host and the tests to read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	/// <summary>
	/// A compute shader read from its .compute file. Kernel indices are the order of its
	/// `#pragma kernel` lines.
	/// </summary>
	public sealed class ComputeShader : Object
	{
		/// <summary>
		/// One dispatch: the kernel's name, its thread groups and the buffers bound to it then.
		/// </summary>
		public sealed class Dispatched
		{
			public string kernel;
			public int threadGroupsX, threadGroupsY, threadGroupsZ;
			public Dictionary<string, object> buffers;
		}

		readonly List<string> _kernels = new List<string>();
		readonly List<Dictionary<string, object>> _bound = new List<Dictionary<string, object>>();

		/// <summary>
		/// Every dispatch, in order.
		/// </summary>
		public readonly List<Dispatched> dispatches = new List<Dispatched>();

		internal ComputeShader(string source)
		{
			foreach (var line in source.Split('\n'))
			{
				var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length >= 3 && words[0] == "#pragma" && words[1] == "kernel")
				{
					_kernels.Add(words[2]);
					_bound.Add(new Dictionary<string, object>());
				}
			}
		}

		public int FindKernel(string name)
		{
			return _kernels.IndexOf(name);
		}

		public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer)
		{
			if (buffer == null || buffer.released)
			{
				throw new ArgumentNullException(nameof(buffer), "no buffer (or a released one) bound to " + name);
			}
			Bind(kernelIndex, name, buffer);
		}

		public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer)
		{
			if (buffer == null)
			{
				throw new ArgumentNullException(nameof(buffer), "no buffer bound to " + name);
			}
			Bind(kernelIndex, name, buffer);
		}

		public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
		{
			CheckKernel(kernelIndex);
			if (threadGroupsX < 1 || threadGroupsY < 1 || threadGroupsZ < 1)
			{
				throw new ArgumentOutOfRangeException(nameof(threadGroupsX), "thread group counts must be at least 1");
			}
			foreach (var pair in _bound[kernelIndex])
			{
				if (pair.Value is ComputeBuffer computeBuffer && computeBuffer.released)
				{
					throw new InvalidOperationException(pair.Key + " is released");
				}
			}
			dispatches.Add(new Dispatched
			{
				kernel = _kernels[kernelIndex],
				threadGroupsX = threadGroupsX, threadGroupsY = threadGroupsY, threadGroupsZ = threadGroupsZ,
				buffers = new Dictionary<string, object>(_bound[kernelIndex]),
			});
		}

		void Bind(int kernelIndex, string name, object buffer)
		{
			CheckKernel(kernelIndex);
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("a buffer needs a name", nameof(name));
			}
			_bound[kernelIndex][name] = buffer;
		}

		void CheckKernel(int kernelIndex)
		{
			if (kernelIndex < 0 || kernelIndex >= _kernels.Count)
			{
				throw new ArgumentOutOfRangeException(nameof(kernelIndex), "no kernel " + kernelIndex);
			}
		}
	}

	/// <summary>
	/// count elements of stride bytes; keeps a copy of the data set into it until it is released.
	/// </summary>
	public sealed class ComputeBuffer
	{
		public int count { get; }
		public int stride { get; }
		public Array data { get; private set; }
		public bool released { get; private set; }

		public ComputeBuffer(int count, int stride)
		{
			if (count <= 0 || stride <= 0)
			{
				throw new ArgumentException("count and stride must be positive");
			}
			this.count = count;
			this.stride = stride;
		}

		public void SetData(Array data)
		{
			CheckWritable(data);
			if ((long)data.Length * Marshal.SizeOf(data.GetType().GetElementType()) > (long)count * stride)
			{
				throw new ArgumentException("the data is larger than the buffer");
			}
			this.data = (Array)data.Clone();
		}

		public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
		{
			CheckWritable(data);
			if (managedBufferStartIndex < 0 || computeBufferStartIndex < 0 || count < 0
				|| managedBufferStartIndex + count > data.Length || computeBufferStartIndex + count > this.count)
			{
				throw new ArgumentOutOfRangeException(nameof(count), "the range is outside the data or the buffer");
			}
			this.data ??= Array.CreateInstance(data.GetType().GetElementType(), this.count);
			Array.Copy(data, managedBufferStartIndex, this.data, computeBufferStartIndex, count);
		}

		void CheckWritable(Array data)
		{
			if (data == null)
			{
				throw new ArgumentNullException(nameof(data));
			}
			if (released)
			{
				throw new InvalidOperationException("the buffer is released");
			}
		}

		public void Release()
		{
			if (released)
			{
				throw new InvalidOperationException("the buffer is already released");
			}
			released = true;
			data = null;
		}
	}

	/// <summary>
	/// A buffer the caller owns and hands in, such as a mesh's vertex buffer.
	/// </summary>
	public sealed class GraphicsBuffer
	{
		public int count { get; }
		public int stride { get; }

		public GraphicsBuffer(int count, int stride)
		{
			this.count = count;
			this.stride = stride;
		}
	}

	public static class Resources
	{
		/// <summary>
		/// Finds path + ".compute" in a Resources folder of the project (root/*/Resources/); null
		/// when there is none. The root is the first folder holding Program.sln, from the current
		/// directory upward, else from this assembly's location upward.
		/// </summary>
		public static T Load<T>(string path) where T : Object
		{
			var root = FindRoot(Directory.GetCurrentDirectory()) ?? FindRoot(Path.GetDirectoryName(typeof(Resources).Assembly.Location));
			if (root == null)
			{
				return null;
			}
			foreach (var folder in Directory.GetDirectories(root))
			{
				var file = Path.Combine(folder, "Resources", path + ".compute");
				if (File.Exists(file))
				{
					return new ComputeShader(File.ReadAllText(file)) as T;
				}
			}
			return null;
		}

		static string FindRoot(string start)
		{
			for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
			{
				if (File.Exists(Path.Combine(dir.FullName, "Program.sln")))
				{
					return dir.FullName;
				}
			}
			return null;
		}
	}
}

namespace UnityEngine.Rendering
{
	/// <summary>
	/// RecalculateTangentsGPU imports this namespace and uses nothing from it: this type makes it exist.
	/// </summary>
	internal static class RecalculateTangentsGPUImport
	{
	}
}
