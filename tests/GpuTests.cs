/*
 * Builds strip meshes of quads, triangles or both, constructs the GPU normal and tangent
 * calculators on them, and checks their buffers and dispatches by reflection. AssertBuffers reads
 * the private ComputeBuffer fields to check which exist and their sizes. AssertDispatches compares
 * the kernels recorded on the private ComputeShader, in order, with their thread groups and bound
 * buffers. AssertRelease ends each calculator test by releasing twice. Kernels and Fields together
 * give, for each kernel, the buffer expected behind every bound name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UltimateSkin;
using UnityEngine;
using Xunit;

// The shader is found from the current directory, which one test changes.
[CollectionDefinition("CurrentDirectory", DisableParallelization = true)]
public class CurrentDirectoryCollection { }

/// <summary>
/// Put in the CurrentDirectory collection, which has parallel runs disabled, because one of its
/// tests moves the current directory.
/// </summary>
[Collection("CurrentDirectory")]
public class GpuTests
{
	// The buffers each kernel reads and writes, and the field behind each name (vertexData* is the caller's).
	static readonly Dictionary<string, string> Kernels = new Dictionary<string, string>
	{
		["CalculateSurfaceNormalsQuads"] = "vertexDataIn quadsIn quadNormalsOut",
		["CalculateSurfaceNormalsQuadsAngleWeighted"] = "vertexDataIn quadsIn quadNormalsOut quadAnglesOut",
		["CalculateSurfaceNormalsTriangles"] = "vertexDataIn trianglesIn triNormalsOut",
		["CalculateSurfaceNormalsTrianglesAngleWeighted"] = "vertexDataIn trianglesIn triNormalsOut triAnglesOut",
		["CalculateVertexNormalsQuads"] = "Q quadNormalsIn vertexDataOut",
		["CalculateVertexNormalsQuadsAngleWeighted"] = "Q vertQuadsOffsets quadNormalsIn quadAnglesIn vertexDataOut",
		["CalculateVertexNormalsTris"] = "T triNormalsIn vertexDataOut",
		["CalculateVertexNormalsTrisAngleWeighted"] = "T vertTrianglesOffsets triNormalsIn triAnglesIn vertexDataOut",
		["CalculateVertexNormalsQuadsAndTris"] = "Q T quadNormalsIn triNormalsIn vertexDataOut",
		["CalculateVertexNormalsQuadsAndTrisAngleWeighted"] = "Q T vertQuadsOffsets vertTrianglesOffsets quadNormalsIn triNormalsIn quadAnglesIn triAnglesIn vertexDataOut",
		["MapNormals"] = "vertexMappingIn vertexDataOut",
		["CalculateSurfaceTangentDirsQuads"] = "vertexDataIn quadsIn uvIn quadTangentDirsOut",
		["CalculateSurfaceTangentDirsTriangles"] = "vertexDataIn trianglesIn uvIn triangleTangentDirsOut",
		["CalculateVertexTangentsQuads"] = "Q quadTangentDirsIn vertexDataOut",
		["CalculateVertexTangentsTriangles"] = "T triangleTangentDirsIn vertexDataOut",
		["CalculateVertexTangentsQuadsAndTriangles"] = "Q T quadTangentDirsIn triangleTangentDirsIn vertexDataOut",
	};
	/// <summary>
	/// An Out name and its In counterpart share a field, so a surface kernel's output is the very
	/// buffer the vertex kernel reads.
	/// </summary>
	static readonly Dictionary<string, string> Fields = new Dictionary<string, string>
	{
		["quadsIn"] = "_quadsBuffer", ["trianglesIn"] = "_trianglesBuffer", ["uvIn"] = "_uvBuffer",
		["vertQuadsIn"] = "_vertQuadsBuffer", ["vertQuadsOffsets"] = "_vertQuadsOffsetsBuffer",
		["vertQuadsStartIndices"] = "_vertQuadsStartIndicesBuffer", ["vertQuadCounts"] = "_vertQuadCountsBuffer",
		["vertTrianglesIn"] = "_vertTrianglesBuffer", ["vertTrianglesOffsets"] = "_vertTrianglesOffsetsBuffer",
		["vertTrianglesStartIndices"] = "_vertTrianglesStartIndicesBuffer", ["vertTriangleCounts"] = "_vertTriangleCountsBuffer",
		["quadNormalsOut"] = "_quadNormalsBuffer", ["quadNormalsIn"] = "_quadNormalsBuffer",
		["triNormalsOut"] = "_triNormalsBuffer", ["triNormalsIn"] = "_triNormalsBuffer",
		["quadAnglesOut"] = "_quadAnglesBuffer", ["quadAnglesIn"] = "_quadAnglesBuffer",
		["triAnglesOut"] = "_triangleAnglesBuffer", ["triAnglesIn"] = "_triangleAnglesBuffer",
		["vertexMappingIn"] = "_mappingBuffer",
		["quadTangentDirsOut"] = "_quadTangentDirsBuffer", ["quadTangentDirsIn"] = "_quadTangentDirsBuffer",
		["triangleTangentDirsOut"] = "_triangleTangentDirsBuffer", ["triangleTangentDirsIn"] = "_triangleTangentDirsBuffer",
	};

	// A strip of 299 cells between two rows of 300 vertices: quads, triangles, or both in turn.
	class Mesh
	{
		public int[] quads, tris;
		public int verts = 600;
		public (int[] faces, int[] corners, int[] starts, int[] counts) q, t;

		public Mesh(bool withQuads, bool withTris)
		{
			var qs = new List<int>();
			var ts = new List<int>();
			for (int k = 0; k < 299; k++)
			{
				// Cell k joins vertices k, k+1, k+301 and k+300. With both kinds, even cells
				// become quads and odd cells two triangles: 150 quads and 298 triangles. With
				// quads only, all 299 cells are quads and tris stays empty.
				if (withQuads && (!withTris || k % 2 == 0)) qs.AddRange(new[] { k, k + 1, k + 301, k + 300 });
				else ts.AddRange(new[] { k, k + 1, k + 301, k, k + 301, k + 300 });
			}
			quads = qs.ToArray();
			tris = ts.ToArray();
			q = Around(quads, 4);
			t = Around(tris, 3);
		}

		// Per vertex, the faces around it and its corner in each, as start and count runs.
		(int[], int[], int[], int[]) Around(int[] indices, int corners)
		{
			var around = Enumerable.Range(0, verts).Select(_ => new List<int>()).ToArray();
			for (int i = 0; i < indices.Length; i++) around[indices[i]].Add(i);
			var counts = around.Select(a => a.Count).ToArray();
			var starts = counts.Select((c, v) => counts.Take(v).Sum()).ToArray();
			var flat = around.SelectMany(a => a).ToArray();
			// counts[v] is how many index slots hold v, and starts are their running sums; slot i
			// gives face i / corners and corner i % corners. For quads only, vertex 1 sits in
			// slots 1 and 4, so its faces are 0 and 1, its corners 1 and 0, and its start is 1.
			return (flat.Select(i => i / corners).ToArray(), flat.Select(i => i % corners).ToArray(), starts, counts);
		}
	}

	/// <summary>
	/// Thread groups of 256, rounded up: 299 quads give (299 + 255) / 256 = 2 groups, 600 vertices
	/// give 3, and no items give 0.
	/// </summary>
	static int Groups(int count) => (count + 255) / 256;

	static object Field(object o, string name) =>
		o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

	/// <summary>
	/// Only non-null fields are listed, which lets AssertRelease see the fields cleared after
	/// release.
	/// </summary>
	static Dictionary<string, ComputeBuffer> Buffers(object o) => o.GetType()
		.GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
		.Where(f => f.FieldType == typeof(ComputeBuffer) && f.GetValue(o) != null)
		.ToDictionary(f => f.Name, f => (ComputeBuffer)f.GetValue(o));

	// The buffers the constructor made: upload buffers as long as their data, face scratch buffers per face
	// (or corner), and only those that the mesh and the mode need.
	static void AssertBuffers(object o, Mesh m, bool weighted, bool mapped, params (string field, int count, int stride)[] scratch)
	{
		var buffers = Buffers(o);
		foreach (var pair in buffers)
		{
			var name = pair.Key.ToLowerInvariant();
			// A buffer whose name mentions quad or tri may exist only when the mesh has that face
			// kind; Angles and Offsets ones only when weighted; mapping ones only when mapped.
			Assert.True(m.quads.Length > 0 || !name.Contains("quad"), pair.Key);
			Assert.True(m.tris.Length > 0 || !name.Contains("tri"), pair.Key);
			Assert.True(weighted || !(pair.Key.Contains("Angles") || pair.Key.Contains("Offsets")), pair.Key);
			Assert.True(mapped || !name.Contains("mapping"), pair.Key);
			// A buffer that holds data is an upload buffer, and its count is the data length.
			if (pair.Value.data != null) Assert.Equal(pair.Value.count, pair.Value.data.Length);
		}
		// Scratch entries with count zero are skipped because that buffer is not expected; the
		// others have the given size and no data.
		foreach (var (field, count, stride) in scratch.Where(s => s.count > 0))
		{
			Assert.Equal((count, stride), (buffers[field].count, buffers[field].stride));
			Assert.Null(buffers[field].data);
		}
	}

	// The kernels dispatched, in order, with their groups and bindings; then the dispatches are cleared.
	static void AssertDispatches(object o, GraphicsBuffer vertices, params (string kernel, int groups)[] expected)
	{
		var shader = (ComputeShader)Field(o, "computeShader");
		Assert.Equal(expected, shader.dispatches.Select(d => (d.kernel, d.threadGroupsX)));
		foreach (var d in shader.dispatches)
		{
			Assert.Equal((1, 1), (d.threadGroupsY, d.threadGroupsZ));
			// Q and T stand for the three adjacency buffers of quads or triangles, so each
			// kernel's name list is expanded before it is compared with the bound names.
			var names = Kernels[d.kernel].Split(' ').SelectMany(n => n == "Q" ? new[] { "vertQuadsIn", "vertQuadsStartIndices", "vertQuadCounts" }
				: n == "T" ? new[] { "vertTrianglesIn", "vertTrianglesStartIndices", "vertTriangleCounts" } : new[] { n }).ToArray();
			Assert.Equal(names.OrderBy(n => n), d.buffers.Keys.OrderBy(n => n));
			foreach (var name in names)
				Assert.Same(name.StartsWith("vertexData") ? vertices : Field(o, Fields[name]), d.buffers[name]);
		}
		shader.dispatches.Clear();
	}

	// Release frees every buffer once (the stand-in refuses a second Release), also when called twice.
	static void AssertRelease(object o, Action release)
	{
		// The buffers are collected before releasing, since afterwards Buffers no longer finds
		// them.
		var buffers = Buffers(o).Values.ToList();
		release();
		release();
		Assert.All(buffers, b => Assert.True(b.released));
		Assert.Empty(Buffers(o));
	}

	[Fact]
	public void ConstructorsThrowWithoutTheShader()
	{
		var before = Directory.GetCurrentDirectory();
		var root = Directory.CreateTempSubdirectory().FullName;
		// The temporary root holds an empty Program.sln and no shader file, and the current
		// directory moves there.
		File.WriteAllText(Path.Combine(root, "Program.sln"), "");
		var m = new Mesh(true, false);
		try
		{
			Directory.SetCurrentDirectory(root);
			// Assert.Throws passes only for exactly Exception, not a subclass.
			Assert.Throws<Exception>(() => new RecalculateNormalsGPU(m.quads, m.q.faces, m.q.corners, m.q.starts, m.q.counts,
				m.tris, m.t.faces, m.t.corners, m.t.starts, m.t.counts));
			Assert.Throws<Exception>(() => new RecalculateTangentsGPU(m.quads, m.q.faces, m.q.starts, m.q.counts,
				m.tris, m.t.faces, m.t.starts, m.t.counts, new Vector2[m.verts]));
		}
		finally
		{
			Directory.SetCurrentDirectory(before);
			Directory.Delete(root, true);
		}
	}

	[Theory]
	[InlineData(true, false, false, 300)]
	[InlineData(true, false, true, 0)]
	[InlineData(false, true, false, 0)]
	[InlineData(false, true, true, 300)]
	[InlineData(true, true, false, 300)]
	[InlineData(true, true, true, 0)]
	public void NormalsDispatchSurfaceThenVertexThenMapping(bool withQuads, bool withTris, bool weighted, int mappings)
	{
		var m = new Mesh(withQuads, withTris);
		// With mappings, each vertex i of the first row maps to i + 300, the vertex across the
		// strip.
		var map = Enumerable.Range(0, mappings).Select(i => new Structs.VertexMap { fromVert = i, toVert = i + 300 }).ToArray();
		// A leftover index after the last whole face is left out.
		var gpu = new RecalculateNormalsGPU(m.quads.Append(0).ToArray(), m.q.faces, m.q.corners, m.q.starts, m.q.counts,
			m.tris.Append(0).ToArray(), m.t.faces, m.t.corners, m.t.starts, m.t.counts, map, weighted);
		int nq = m.quads.Length / 4, nt = m.tris.Length / 3;
		// Normals get one scratch entry per face; angles, only when weighted, get one per corner:
		// nq * 4 and nt * 3.
		AssertBuffers(gpu, m, weighted, mappings > 0, ("_quadNormalsBuffer", nq, 12), ("_triNormalsBuffer", nt, 12),
			("_quadAnglesBuffer", weighted ? nq * 4 : 0, 4), ("_triangleAnglesBuffer", weighted ? nt * 3 : 0, 4));

		var vertices = new GraphicsBuffer(m.verts, 40);
		List<(string, int)> Surface(string w)
		{
			var surface = new List<(string, int)>();
			if (nq > 0) surface.Add(("CalculateSurfaceNormalsQuads" + w, Groups(nq)));
			if (nt > 0) surface.Add(("CalculateSurfaceNormalsTriangles" + w, Groups(nt)));
			return surface;
		}
		var w = weighted ? "AngleWeighted" : "";
		var expected = Surface(w);
		// The vertex kernel depends on which face kinds exist and runs over all 600 vertices:
		// quads only and unweighted gives CalculateVertexNormalsQuads with 3 groups.
		expected.Add(("CalculateVertexNormals" + (nq > 0 && nt > 0 ? "QuadsAndTris" : nq > 0 ? "Quads" : "Tris") + w, Groups(m.verts)));
		// MapNormals runs over the mappings, so 300 give 2 groups.
		if (mappings > 0) expected.Add(("MapNormals", Groups(mappings)));
		gpu.RecalculateNormals(vertices);
		AssertDispatches(gpu, vertices, expected.ToArray());

		gpu.RecalculateSurfaceNormals(vertices);
		// RecalculateSurfaceNormals dispatches only the surface kernels, and with unweighted names
		// even on a weighted calculator.
		AssertDispatches(gpu, vertices, Surface("").ToArray());

		AssertRelease(gpu, gpu.Release);
	}

	[Theory]
	[InlineData(true, false)]
	[InlineData(false, true)]
	[InlineData(true, true)]
	public void TangentsDispatchSurfaceThenVertex(bool withQuads, bool withTris)
	{
		var m = new Mesh(withQuads, withTris);
		var gpu = new RecalculateTangentsGPU(m.quads.Append(0).ToArray(), m.q.faces, m.q.starts, m.q.counts,
			m.tris.Append(0).ToArray(), m.t.faces, m.t.starts, m.t.counts, new Vector2[m.verts]); // leftover indices are left out
		int nq = m.quads.Length / 4, nt = m.tris.Length / 3;
		// Tangents take no weighting or mapping, so those buffers are checked to be absent;
		// tangent directions get one entry per face.
		AssertBuffers(gpu, m, false, false, ("_quadTangentDirsBuffer", nq, 24), ("_triangleTangentDirsBuffer", nt, 24));
		Assert.Equal(8, ((ComputeBuffer)Field(gpu, "_uvBuffer")).stride);

		var vertices = new GraphicsBuffer(m.verts, 40);
		var expected = new List<(string, int)>();
		if (nq > 0) expected.Add(("CalculateSurfaceTangentDirsQuads", Groups(nq)));
		if (nt > 0) expected.Add(("CalculateSurfaceTangentDirsTriangles", Groups(nt)));
		// The tangent kernel names spell out Triangles where the normal kernels use Tris.
		expected.Add(("CalculateVertexTangents" + (nq > 0 && nt > 0 ? "QuadsAndTriangles" : nq > 0 ? "Quads" : "Triangles"), Groups(m.verts)));
		gpu.RecalculateTangents(vertices);
		AssertDispatches(gpu, vertices, expected.ToArray());

		AssertRelease(gpu, gpu.Release);
	}
}
