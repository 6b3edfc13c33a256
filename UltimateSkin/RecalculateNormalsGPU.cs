/*
 * Recomputes vertex normals on the GPU for a vertex buffer that the caller owns, using kernels
 * from the NormalsTangentsGPU compute shader. The constructor looks up all eleven kernels, uploads
 * the face index lists and per-vertex adjacency lists into ComputeBuffers, and works out dispatch
 * group counts. It marks the object usable only if every kernel was found. Each RecalculateNormals
 * call writes one normal per quad and per triangle into face-normal buffers. It then has each
 * vertex gather the normals of its adjacent faces and write the result into the same vertex
 * buffer, and finally runs a mapping pass if a vertex map was given.
 */
using System;
using UnityEngine;

namespace UltimateSkin
{
    /// <summary>
    /// Keeps GPU buffers for one fixed mesh topology, while the caller passes the vertex
    /// GraphicsBuffer on each call. One instance can serve many frames, because group counts and
    /// index buffers are fixed at construction.
    /// </summary>
    public class RecalculateNormalsGPU
    {
        /// <summary>
        /// Items per thread group for the face-normal kernels; the quad and triangle group counts
        /// are the face count divided by this, rounded up.
        /// </summary>
        protected const int surfaceGroupSize = 256;
        /// <summary>
        /// Items per thread group for the vertex kernels. For example, 1000 vertices give 1000 /
        /// 256 = 3 remainder 232, so 4 groups.
        /// </summary>
        protected const int vertGroupSize = 256;
        /// <summary>
        /// Items per thread group for the mapping kernel, applied to the number of VertexMap
        /// entries.
        /// </summary>
        protected const int mappingGroupSize = 256;
        
        /// <summary>
        /// Assigned only when every kernel is found; otherwise it stays null and _valid keeps both
        /// recalculation methods from using it.
        /// </summary>
        protected ComputeShader computeShader;
        
        /// <summary>
        /// Kernel indices start at -1, the value the constructor treats as not found. The
        /// angle-weighted surface variants also write per-corner angles.
        /// </summary>
        protected int _calculateSurfaceNormalsQuadsKernel = -1;
        protected int _calculateSurfaceNormalsQuadsAngleWeightedKernel = -1;
        protected int _calculateSurfaceNormalsTrianglesKernel = -1;
        protected int _calculateSurfaceNormalsTrianglesAngleWeightedKernel = -1;
        
        /// <summary>
        /// The vertex kernels cover three topologies (quads only, triangles only, or both), each
        /// with an angle-weighted variant. RecalculateNormals picks one from _hasQuads,
        /// _hasTriangles and _useAngleWeighted.
        /// </summary>
        protected int _calculateVertexNormalsQuadsKernel = -1;
        protected int _calculateVertexNormalsQuadsAngleWeightedKernel = -1;
        protected int _calculateVertexNormalsTrisKernel = -1;
        protected int _calculateVertexNormalsTrisAngleWeightedKernel = -1;
        protected int _calculateVertexNormalsQuadsAndTrisKernel = -1;
        protected int _calculateVertexNormalsQuadsAndTrisAngleWeightedKernel = -1;
        
        /// <summary>
        /// Runs after the vertex kernels, and only when a non-empty vertex map was given.
        /// </summary>
        protected int _mappingKernel = -1;

        /// <summary>
        /// True only when the quads array holds at least one full quad. The quad buffers stay null
        /// otherwise, and this flag guards every use of them.
        /// </summary>
        protected bool _hasQuads;
        /// <summary>
        /// Quad corner indices, 4 per quad, trimmed to a multiple of 4.
        /// </summary>
        protected ComputeBuffer _quadsBuffer;
        /// <summary>
        /// Concatenated per-vertex runs of adjacent quads; the start-index and count buffers, one
        /// entry per vertex, select each vertex's run.
        /// </summary>
        protected ComputeBuffer _vertQuadsBuffer;
        /// <summary>
        /// Created only with angle weighting on, and bound only to the angle-weighted vertex
        /// kernels.
        /// </summary>
        protected ComputeBuffer _vertQuadsOffsetsBuffer;
        protected ComputeBuffer _vertQuadsStartIndicesBuffer;
        protected ComputeBuffer _vertQuadCountsBuffer;

        /// <summary>
        /// Plays the same role as _hasQuads for triangles, and needs at least one full triangle of
        /// 3 indices.
        /// </summary>
        protected bool _hasTriangles;
        protected ComputeBuffer _trianglesBuffer;
        protected ComputeBuffer _vertTrianglesBuffer;
        protected ComputeBuffer _vertTrianglesOffsetsBuffer;
        protected ComputeBuffer _vertTrianglesStartIndicesBuffer;
        protected ComputeBuffer _vertTriangleCountsBuffer;

        /// <summary>
        /// One float per face corner, 4 per quad and 3 per triangle. The angle-weighted surface
        /// kernels write these, and the angle-weighted vertex kernels read them. They are null
        /// unless angle weighting is on.
        /// </summary>
        protected ComputeBuffer _quadAnglesBuffer;
        protected ComputeBuffer _triangleAnglesBuffer;
            
        /// <summary>
        /// One float3 (12 bytes) per face. RecalculateNormals refills these in its surface pass
        /// before its vertex pass reads them.
        /// </summary>
        protected ComputeBuffer _quadNormalsBuffer;
        protected ComputeBuffer _triNormalsBuffer;
        
        /// <summary>
        /// Dispatch group counts, fixed at construction from the array lengths.
        /// </summary>
        protected int numQuadThreadGroups;
        protected int numTriangleThreadGroups;
        protected int numVertThreadGroups;
        
        /// <summary>
        /// Zero means no mapping pass; it stays zero when the map is null or empty.
        /// </summary>
        protected int numMappingGroups;
        protected ComputeBuffer _mappingBuffer;
        
        /// <summary>
        /// Set once in the constructor. It decides which kernels run and whether the offset and
        /// angle buffers exist at all.
        /// </summary>
        protected bool _useAngleWeighted;

        /// <summary>
        /// Becomes true only at the end of a constructor in which every kernel was found and every
        /// buffer was created. While it is false, both recalculation methods return without doing
        /// anything.
        /// </summary>
        protected bool _valid;


        /// <summary>
        /// The quads array holds 4 vertex indices per face and the tris array holds 3; leftover
        /// indices are ignored, as in RecalculateTangentsGPU. The vert*
        /// arrays are per-vertex adjacency lists: a start index and a count select a run in
        /// vertQuads or vertTriangles. The offsets arrays are uploaded only when angle weighting is
        /// on.
        /// </summary>
        public RecalculateNormalsGPU(int[] quads, 
            int[] vertQuads, int[] vertQuadsOffsets, int[] vertQuadsStartIndices, int[] vertQuadCounts, 
            int[] tris, int[] vertTriangles, int[] vertTrianglesOffsets, int[] vertTrianglesStartIndices, int[] vertTriangleCounts, 
            Structs.VertexMap[] baseToUVVertexMap = null,
            bool useAngleWeighted = false)
        {
            // Stored first so the buffer setup below can decide whether to create offset and angle
            // buffers.
            _useAngleWeighted = useAngleWeighted;
            
            // Starts false so that any early exit (the exception below, a missing kernel, or a
            // failed allocation) leaves the object inert.
            _valid = false;
            
            // Resources.Load finds the asset by name under a Resources folder and returns null
            // when none matches.
            var shader = Resources.Load<ComputeShader>("NormalsTangentsGPU");
            if (shader == null)
            {
                // A missing shader throws, whereas a shader that lacks kernels only logs an error
                // and yields an object whose methods do nothing.
                throw new Exception("NormalsTangentsGPU compute shader could not be found");
            }

            _calculateSurfaceNormalsQuadsKernel = shader.FindKernel("CalculateSurfaceNormalsQuads");
            _calculateSurfaceNormalsQuadsAngleWeightedKernel = shader.FindKernel("CalculateSurfaceNormalsQuadsAngleWeighted");
            _calculateSurfaceNormalsTrianglesKernel = shader.FindKernel("CalculateSurfaceNormalsTriangles");
            _calculateSurfaceNormalsTrianglesAngleWeightedKernel = shader.FindKernel("CalculateSurfaceNormalsTrianglesAngleWeighted");
            
            _calculateVertexNormalsQuadsKernel = shader.FindKernel("CalculateVertexNormalsQuads");
            _calculateVertexNormalsQuadsAngleWeightedKernel = shader.FindKernel("CalculateVertexNormalsQuadsAngleWeighted");
            _calculateVertexNormalsTrisKernel = shader.FindKernel("CalculateVertexNormalsTris");
            _calculateVertexNormalsTrisAngleWeightedKernel = shader.FindKernel("CalculateVertexNormalsTrisAngleWeighted");
            _calculateVertexNormalsQuadsAndTrisKernel= shader.FindKernel("CalculateVertexNormalsQuadsAndTris");
            _calculateVertexNormalsQuadsAndTrisAngleWeightedKernel = shader.FindKernel("CalculateVertexNormalsQuadsAndTrisAngleWeighted");
            
            _mappingKernel = shader.FindKernel("MapNormals");
            
            
            // All eleven kernels must be present, even those this mesh will never use, before any
            // GPU buffer is allocated.
            if (_calculateVertexNormalsQuadsKernel != -1 && _calculateVertexNormalsTrisKernel != -1 && 
                _calculateVertexNormalsQuadsAndTrisKernel != -1 &&
                _calculateVertexNormalsQuadsAngleWeightedKernel != -1 && _calculateVertexNormalsTrisAngleWeightedKernel != -1 && 
                _calculateVertexNormalsQuadsAndTrisAngleWeightedKernel != -1 &&
                _calculateSurfaceNormalsQuadsKernel != -1 && _calculateSurfaceNormalsTrianglesKernel != -1 &&
                _calculateSurfaceNormalsQuadsAngleWeightedKernel != -1 && _calculateSurfaceNormalsTrianglesAngleWeightedKernel != -1 && 
                _mappingKernel != -1)
            {
                computeShader = shader;
                
                // The vertex count comes from the length of vertTriangleCounts. That array must
                // therefore have one entry per vertex even for a quad-only mesh, because this
                // count also sizes the quad start and count buffers.
                var numVerts = vertTriangleCounts.Length;
                numVertThreadGroups = numVerts / vertGroupSize;
                if (numVerts % vertGroupSize != 0)
                {
                    numVertThreadGroups++;
                }
                
                // Integer division drops leftover indices. A quads array of 4002 ints gives 1000
                // quads, and only the first 4000 ints are uploaded below.
                var numQuads = quads.Length / 4;
                // For example, 1000 quads give 1000 / 256 = 3 remainder 232, so 4 groups.
                numQuadThreadGroups = numQuads / surfaceGroupSize;
                if (numQuads % surfaceGroupSize != 0)
                {
                    numQuadThreadGroups++;
                }
                
                // For example, 300 indices give 100 triangles, and 100 / 256 = 0 remainder 100
                // gives 1 group. Zero triangles give 0 groups, and the triangle kernels are
                // skipped.
                var numTriangles = tris.Length / 3;
                numTriangleThreadGroups = numTriangles / surfaceGroupSize;
                if (numTriangles % surfaceGroupSize != 0)
                {
                    numTriangleThreadGroups++;
                }

                // With no quads, none of the quad buffers are created and _hasQuads stays false.
                if (numQuads != 0)
                {
                    _hasQuads = true;
                    // Only numQuads * 4 elements are copied, starting at index 0 of both the array
                    // and the buffer.
                    _quadsBuffer = new ComputeBuffer(numQuads * 4, sizeof(int));
                    _quadsBuffer.SetData(quads, 0, 0, numQuads * 4);

                    // Left unfilled here; the surface pass writes it before any vertex pass reads
                    // it.
                    _quadNormalsBuffer = new ComputeBuffer(numQuads, 3 * sizeof(float));
                    
                    // Sized from vertQuads itself, since it holds variable-length runs for all
                    // vertices rather than one entry per vertex.
                    _vertQuadsBuffer = new ComputeBuffer(vertQuads.Length, sizeof(int));
                    _vertQuadsBuffer.SetData(vertQuads);

                    // One start index per vertex, sized by numVerts rather than by the array's own
                    // length.
                    _vertQuadsStartIndicesBuffer = new ComputeBuffer(numVerts, sizeof(int));
                    _vertQuadsStartIndicesBuffer.SetData(vertQuadsStartIndices);
                    
                    _vertQuadCountsBuffer = new ComputeBuffer(numVerts, sizeof(int));
                    _vertQuadCountsBuffer.SetData(vertQuadCounts);

                    // Offsets and angles are created only for the angle-weighted path. Otherwise
                    // these fields stay null, and only the unweighted kernels run, which never
                    // bind them.
                    if (_useAngleWeighted)
                    {
                        _vertQuadsOffsetsBuffer = new ComputeBuffer(vertQuadsOffsets.Length, sizeof(int));
                        _vertQuadsOffsetsBuffer.SetData(vertQuadsOffsets);

                        // One angle per quad corner, filled on the GPU by the angle-weighted
                        // surface kernel.
                        _quadAnglesBuffer = new ComputeBuffer(numQuads * 4, sizeof(float));
                    }
                }

                // Mirrors the quad setup, with 3 indices per face.
                if (numTriangles != 0)
                {
                    _hasTriangles = true;
                    _trianglesBuffer = new ComputeBuffer(numTriangles * 3, sizeof(int));
                    _trianglesBuffer.SetData(tris, 0, 0, numTriangles * 3);

                    _triNormalsBuffer = new ComputeBuffer(numTriangles, 3 * sizeof(float));
                    
                    _vertTrianglesBuffer = new ComputeBuffer(vertTriangles.Length, sizeof(int));
                    _vertTrianglesBuffer.SetData(vertTriangles);

                    _vertTrianglesStartIndicesBuffer = new ComputeBuffer(numVerts, sizeof(int));
                    _vertTrianglesStartIndicesBuffer.SetData(vertTrianglesStartIndices);
                
                    _vertTriangleCountsBuffer = new ComputeBuffer(numVerts, sizeof(int));
                    _vertTriangleCountsBuffer.SetData(vertTriangleCounts);

                    if (_useAngleWeighted)
                    {
                        _vertTrianglesOffsetsBuffer = new ComputeBuffer(vertTrianglesOffsets.Length, sizeof(int));
                        _vertTrianglesOffsetsBuffer.SetData(vertTrianglesOffsets);
                    
                        // One angle per triangle corner, filled on the GPU.
                        _triangleAnglesBuffer = new ComputeBuffer(numTriangles * 3, sizeof(float));
                    }
                }
                
                // Reset so that a null or empty map leaves the mapping pass disabled.
                numMappingGroups = 0;
                if (baseToUVVertexMap != null)
                {
                    var numMappings = baseToUVVertexMap.Length;
                    if (numMappings != 0)
                    {
                        numMappingGroups = numMappings / mappingGroupSize;
                        if (numMappings % mappingGroupSize != 0)
                        {
                            numMappingGroups++;
                        }
                        
                        // Uses a stride of 8 bytes per entry, so each VertexMap is laid out as 8
                        // bytes on the GPU.
                        _mappingBuffer = new ComputeBuffer(numMappings, 8);
                        _mappingBuffer.SetData(baseToUVVertexMap);
                    }
                }
                
                
                // Reached only after every buffer above was created; an exception from any
                // allocation or upload leaves _valid false.
                _valid = true;
            }
            else
            {
                // The object is still constructed: callers get no exception here, and later
                // recalculation calls do nothing.
                Debug.LogError("Compute Shader does not have RecalcSurfaceNormals, RecalcVertexNormals, MapNormals kernel ");
            }

            
        }

        /// <summary>
        /// Runs only the unweighted face-normal kernels, whatever _useAngleWeighted is, and writes
        /// no vertex normals. RecalculateNormals dispatches its own surface pass, so calling this
        /// first is not needed for it.
        /// </summary>
        public void RecalculateSurfaceNormals(GraphicsBuffer vertsBuffer)
        {
            if (_valid)
            {
                if (_hasQuads)
                {
                    // vertsBuffer is bound on every call, so a different vertex buffer can be
                    // passed each time if it matches the indices uploaded at construction.
                    computeShader.SetBuffer(_calculateSurfaceNormalsQuadsKernel, "vertexDataIn", vertsBuffer);
                    computeShader.SetBuffer(_calculateSurfaceNormalsQuadsKernel, "quadsIn", _quadsBuffer);
                    computeShader.SetBuffer(_calculateSurfaceNormalsQuadsKernel, "quadNormalsOut", _quadNormalsBuffer);
				
                    computeShader.Dispatch(_calculateSurfaceNormalsQuadsKernel, numQuadThreadGroups, 1, 1);
                }
			
                if (_hasTriangles)
                {
                    computeShader.SetBuffer(_calculateSurfaceNormalsTrianglesKernel, "vertexDataIn", vertsBuffer);
                    computeShader.SetBuffer(_calculateSurfaceNormalsTrianglesKernel, "trianglesIn", _trianglesBuffer);
                    computeShader.SetBuffer(_calculateSurfaceNormalsTrianglesKernel, "triNormalsOut", _triNormalsBuffer);
				
                    // Triangles write to their own normals buffer, so this dispatch does not
                    // depend on the quad dispatch.
                    computeShader.Dispatch(_calculateSurfaceNormalsTrianglesKernel, numTriangleThreadGroups, 1, 1);
                }
            }

        }

        /// <summary>
        /// Runs up to three passes in this order: face normals, then per-vertex gathering, then the
        /// optional mapping. Each pass reads what the previous one wrote, relying on dispatches
        /// executing in the order they are issued.
        /// </summary>
        public void RecalculateNormals(GraphicsBuffer vertsBuffer)
        {
            if (_valid)
            {
                // The angle-weighted path uses its own surface kernels because its vertex kernels
                // also need the corner angles those kernels write.
                if (_useAngleWeighted)
                {
                    if (_hasQuads)
                    {
                        computeShader.SetBuffer(_calculateSurfaceNormalsQuadsAngleWeightedKernel, "vertexDataIn", vertsBuffer);
                        computeShader.SetBuffer(_calculateSurfaceNormalsQuadsAngleWeightedKernel, "quadsIn", _quadsBuffer);
                        computeShader.SetBuffer(_calculateSurfaceNormalsQuadsAngleWeightedKernel, "quadNormalsOut", _quadNormalsBuffer);
                        computeShader.SetBuffer(_calculateSurfaceNormalsQuadsAngleWeightedKernel, "quadAnglesOut", _quadAnglesBuffer);

                        computeShader.Dispatch(_calculateSurfaceNormalsQuadsAngleWeightedKernel, numQuadThreadGroups, 1, 1);
                    }
				
                    if (_hasTriangles)
                    {
                        computeShader.SetBuffer(_calculateSurfaceNormalsTrianglesAngleWeightedKernel, "vertexDataIn", vertsBuffer);
                        computeShader.SetBuffer(_calculateSurfaceNormalsTrianglesAngleWeightedKernel, "trianglesIn", _trianglesBuffer);
                        computeShader.SetBuffer(_calculateSurfaceNormalsTrianglesAngleWeightedKernel, "triNormalsOut", _triNormalsBuffer);
                        computeShader.SetBuffer(_calculateSurfaceNormalsTrianglesAngleWeightedKernel, "triAnglesOut", _triangleAnglesBuffer);

                        computeShader.Dispatch(_calculateSurfaceNormalsTrianglesAngleWeightedKernel, numTriangleThreadGroups, 1, 1);
                    }

                    // Exactly one vertex kernel runs. When both face types exist, the combined
                    // kernel lets each vertex gather quads and triangles in one pass and write its
                    // normal once.
                    if (_hasQuads && _hasTriangles)
                    {
                        // The vertsBuffer bound below as vertexDataOut is the one the surface pass
                        // read as vertexDataIn, so vertex results are written only after face
                        // normals exist.
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, "vertQuadsIn", _vertQuadsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, "vertQuadsOffsets", _vertQuadsOffsetsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, "vertQuadsStartIndices", _vertQuadsStartIndicesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, "vertQuadCounts", _vertQuadCountsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, "vertTrianglesIn", _vertTrianglesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, "vertTrianglesOffsets", _vertTrianglesOffsetsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, "vertTrianglesStartIndices", _vertTrianglesStartIndicesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, "vertTriangleCounts", _vertTriangleCountsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, "quadNormalsIn", _quadNormalsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, "triNormalsIn", _triNormalsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, "quadAnglesIn", _quadAnglesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, "triAnglesIn", _triangleAnglesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, "vertexDataOut", vertsBuffer);
                    
                        computeShader.Dispatch(_calculateVertexNormalsQuadsAndTrisAngleWeightedKernel, numVertThreadGroups, 1, 1);
                    }
                    else if (_hasQuads)
                    {
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAngleWeightedKernel, "vertQuadsIn", _vertQuadsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAngleWeightedKernel, "vertQuadsOffsets", _vertQuadsOffsetsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAngleWeightedKernel, "vertQuadsStartIndices", _vertQuadsStartIndicesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAngleWeightedKernel, "vertQuadCounts", _vertQuadCountsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAngleWeightedKernel, "quadNormalsIn", _quadNormalsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAngleWeightedKernel, "quadAnglesIn", _quadAnglesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAngleWeightedKernel, "vertexDataOut", vertsBuffer);
                    
                        computeShader.Dispatch(_calculateVertexNormalsQuadsAngleWeightedKernel, numVertThreadGroups, 1, 1);
                    }
                    else if (_hasTriangles)
                    {
                        computeShader.SetBuffer(_calculateVertexNormalsTrisAngleWeightedKernel, "vertTrianglesIn", _vertTrianglesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsTrisAngleWeightedKernel, "vertTrianglesOffsets", _vertTrianglesOffsetsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsTrisAngleWeightedKernel, "vertTrianglesStartIndices", _vertTrianglesStartIndicesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsTrisAngleWeightedKernel, "vertTriangleCounts", _vertTriangleCountsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsTrisAngleWeightedKernel, "triNormalsIn", _triNormalsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsTrisAngleWeightedKernel, "triAnglesIn", _triangleAnglesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsTrisAngleWeightedKernel, "vertexDataOut", vertsBuffer);
                    
                        computeShader.Dispatch(_calculateVertexNormalsTrisAngleWeightedKernel, numVertThreadGroups, 1, 1);
                    }
                    
                }
                else
                {
                    // Unweighted path: these are the same surface kernels as in
                    // RecalculateSurfaceNormals, followed by vertex kernels that take no offsets
                    // or angles.
                    if (_hasQuads)
                    {
                        computeShader.SetBuffer(_calculateSurfaceNormalsQuadsKernel, "vertexDataIn", vertsBuffer);
                        computeShader.SetBuffer(_calculateSurfaceNormalsQuadsKernel, "quadsIn", _quadsBuffer);
                        computeShader.SetBuffer(_calculateSurfaceNormalsQuadsKernel, "quadNormalsOut", _quadNormalsBuffer);
				
                        computeShader.Dispatch(_calculateSurfaceNormalsQuadsKernel, numQuadThreadGroups, 1, 1);
                    }
			
                    if (_hasTriangles)
                    {
                        computeShader.SetBuffer(_calculateSurfaceNormalsTrianglesKernel, "vertexDataIn", vertsBuffer);
                        computeShader.SetBuffer(_calculateSurfaceNormalsTrianglesKernel, "trianglesIn", _trianglesBuffer);
                        computeShader.SetBuffer(_calculateSurfaceNormalsTrianglesKernel, "triNormalsOut", _triNormalsBuffer);
				
                        computeShader.Dispatch(_calculateSurfaceNormalsTrianglesKernel, numTriangleThreadGroups, 1, 1);
                    }
                
                    // Same kernel selection as the weighted branch, but without the offset and
                    // angle buffers.
                    if (_hasQuads && _hasTriangles)
                    {
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisKernel, "vertQuadsIn", _vertQuadsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisKernel, "vertQuadsStartIndices", _vertQuadsStartIndicesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisKernel, "vertQuadCounts", _vertQuadCountsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisKernel, "vertTrianglesIn", _vertTrianglesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisKernel, "vertTrianglesStartIndices", _vertTrianglesStartIndicesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisKernel, "vertTriangleCounts", _vertTriangleCountsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisKernel, "quadNormalsIn", _quadNormalsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisKernel, "triNormalsIn", _triNormalsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsAndTrisKernel, "vertexDataOut", vertsBuffer);
                    
                        computeShader.Dispatch(_calculateVertexNormalsQuadsAndTrisKernel, numVertThreadGroups, 1, 1);
                    }
                    else if (_hasQuads)
                    {
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsKernel, "vertQuadsIn", _vertQuadsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsKernel, "vertQuadsStartIndices", _vertQuadsStartIndicesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsKernel, "vertQuadCounts", _vertQuadCountsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsKernel, "quadNormalsIn", _quadNormalsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsQuadsKernel, "vertexDataOut", vertsBuffer);
                    
                        computeShader.Dispatch(_calculateVertexNormalsQuadsKernel, numVertThreadGroups, 1, 1);
                    }
                    else if (_hasTriangles)
                    {
                        computeShader.SetBuffer(_calculateVertexNormalsTrisKernel, "vertTrianglesIn", _vertTrianglesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsTrisKernel, "vertTrianglesStartIndices", _vertTrianglesStartIndicesBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsTrisKernel, "vertTriangleCounts", _vertTriangleCountsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsTrisKernel, "triNormalsIn", _triNormalsBuffer);
                        computeShader.SetBuffer(_calculateVertexNormalsTrisKernel, "vertexDataOut", vertsBuffer);
                    
                        computeShader.Dispatch(_calculateVertexNormalsTrisKernel, numVertThreadGroups, 1, 1);
                    }
                }
                
                // Runs last so it sees the vertex normals just written; zero groups means no map
                // was given.
                if (numMappingGroups != 0)
                {
                    computeShader.SetBuffer(_mappingKernel, "vertexMappingIn", _mappingBuffer);
                    computeShader.SetBuffer(_mappingKernel, "vertexDataOut", vertsBuffer);
                    
                    // Dispatched with entries / 256 groups, rounded up; for example, 300 entries
                    // give 2 groups.
                    computeShader.Dispatch(_mappingKernel, numMappingGroups, 1, 1);
                }
            }
        }

        /// <summary>
        /// Frees each buffer this object created and nulls the field, so a second call does nothing
        /// further. Buffers that were never created are skipped by the null checks. The compute
        /// shader asset and the caller's vertex buffer are not released here.
        /// </summary>
        public void Release()
        {
            if (_quadsBuffer != null)
            {
                _quadsBuffer.Release();
                _quadsBuffer = null;
            }
            
            if (_vertQuadsBuffer != null)
            {
                _vertQuadsBuffer.Release();
                _vertQuadsBuffer = null;
            }

            if (_vertQuadsOffsetsBuffer != null)
            {
                _vertQuadsOffsetsBuffer.Release();
                _vertQuadsOffsetsBuffer = null;
            }

            if (_vertQuadsStartIndicesBuffer != null)
            {
                _vertQuadsStartIndicesBuffer.Release();
                _vertQuadsStartIndicesBuffer = null;
            }
            
            if (_vertQuadCountsBuffer != null)
            {
                _vertQuadCountsBuffer.Release();
                _vertQuadCountsBuffer = null;
            }
        
            if (_trianglesBuffer != null)
            {
                _trianglesBuffer.Release();
                _trianglesBuffer = null;
            }
            
            if (_vertTrianglesBuffer != null)
            {
                _vertTrianglesBuffer.Release();
                _vertTrianglesBuffer = null;
            }
            
            if (_vertTrianglesOffsetsBuffer != null)
            {
                _vertTrianglesOffsetsBuffer.Release();
                _vertTrianglesOffsetsBuffer = null;
            }

            if (_vertTrianglesStartIndicesBuffer != null)
            {
                _vertTrianglesStartIndicesBuffer.Release();
                _vertTrianglesStartIndicesBuffer = null;
            }
            
            if (_vertTriangleCountsBuffer != null)
            {
                _vertTriangleCountsBuffer.Release();
                _vertTriangleCountsBuffer = null;
            }

            // The mapping buffer exists only when a non-empty map was passed to the constructor.
            if (_mappingBuffer != null)
            {
                _mappingBuffer.Release();
                _mappingBuffer = null;
            }

            if (_quadNormalsBuffer != null)
            {
                _quadNormalsBuffer.Release();
                _quadNormalsBuffer = null;
            }
            
            if (_triNormalsBuffer != null)
            {
                _triNormalsBuffer.Release();
                _triNormalsBuffer = null;
            }
            
            // Angle buffers exist only when angle weighting was on and the matching face type was
            // present.
            if (_quadAnglesBuffer != null)
            {
                _quadAnglesBuffer.Release();
                _quadAnglesBuffer = null;
            }
            
            if (_triangleAnglesBuffer != null)
            {
                _triangleAnglesBuffer.Release();
                _triangleAnglesBuffer = null;
            }
        }
    }
}
