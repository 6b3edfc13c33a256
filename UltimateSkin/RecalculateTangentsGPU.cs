/*
 * Computes per-vertex tangents on the GPU for a mesh made of quads, triangles or both, using a
 * compute shader loaded from Resources. The constructor resolves the five kernels, uploads the
 * fixed topology and the UVs into compute buffers, and precomputes thread-group counts. Each
 * RecalculateTangents call runs one face pass per face type present, each filling a per-face
 * buffer. A single per-vertex pass then reads those buffers and binds the caller's vertex buffer
 * as its output. Release frees every compute buffer this object created.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateSkin
{
   public class RecalculateTangentsGPU
   {
      protected const int maxNumTriangles = 8;
      
      /// <summary>
      /// Items covered by one thread group when the constructor rounds counts up into dispatch
      /// sizes; face passes use surfaceGroupSize and the per-vertex pass uses vertGroupSize.
      /// </summary>
      protected const int surfaceGroupSize = 256;
      protected const int vertGroupSize = 256;
      
      // shader
      protected ComputeShader computeShader = null;
      
      // Kernel IDs
      protected int _calculateSurfaceTangentDirsQuadsKernel = -1;
      /// <summary>
      /// -1 means not found; the constructor checks every FindKernel result against -1 before it
      /// stores the shader.
      /// </summary>
      protected int _calculateSurfaceTangentDirsTrianglesKernel = -1;
      
      /// <summary>
      /// Only one of these three runs per call, chosen by which face types the mesh has.
      /// </summary>
      protected int _calculateVertexTangentsQuadsAndTrianglesKernel = -1;
      protected int _calculateVertexTangentsQuadsKernel = -1;
      protected int _calculateVertexTangentsTrianglesKernel = -1;
      
      // quad buffers
      protected bool _hasQuads = false;
      
      /// <summary>
      /// Flat index list with four vertex indices per quad; stays null when the mesh has no whole
      /// quad.
      /// </summary>
      protected ComputeBuffer _quadsBuffer = null;
      
      /// <summary>
      /// Per-vertex adjacency: a flat list keeping its own length, plus start-index and count
      /// arrays sized by vertex count.
      /// </summary>
      protected ComputeBuffer _vertQuadsBuffer = null;
      protected ComputeBuffer _vertQuadsStartIndicesBuffer = null;
      protected ComputeBuffer _vertQuadCountsBuffer = null;

      // triangle buffers
      protected bool _hasTriangles = false;
      
      /// <summary>
      /// Flat index list with three vertex indices per triangle; stays null when the mesh has no
      /// whole triangle.
      /// </summary>
      protected ComputeBuffer _trianglesBuffer = null;
      
      protected ComputeBuffer _vertTrianglesBuffer = null;
      protected ComputeBuffer _vertTrianglesStartIndicesBuffer = null;
      protected ComputeBuffer _vertTriangleCountsBuffer = null;
      
      // vert attributes
      protected ComputeBuffer _uvBuffer = null;

      // output
      protected ComputeBuffer _quadTangentDirsBuffer = null;
      /// <summary>
      /// Written by the face passes and read by the vertex pass: 24 bytes per face, room for two
      /// three-float vectors.
      /// </summary>
      protected ComputeBuffer _triangleTangentDirsBuffer = null;
      
      /// <summary>
      /// Fixed at construction, because the topology is uploaded only once.
      /// </summary>
      protected int numQuadThreadGroups = 0;
      protected int numTriangleThreadGroups = 0;
      protected int numVertThreadGroups = 0;

      /// <summary>
      /// Set only as the constructor's last step; it stays false when a kernel is missing, and
      /// RecalculateTangents then does nothing.
      /// </summary>
      protected bool _valid = false;
      
      /// <summary>
      /// vertTriangleCounts.Length is taken as the vertex count for every per-vertex buffer, the UV
      /// buffer included; quads and tris hold 4 and 3 indices per face.
      /// </summary>
      public RecalculateTangentsGPU (int[] quads, int[] vertQuads, int[] vertQuadsStartIndices, int[] vertQuadCounts, int[] tris, int[] vertTriangles, int[] vertTrianglesStartIndices, int[] vertTriangleCounts, Vector2[] uvs)
      {
         #region verify compute shader and kernels

         // A missing asset throws, while a missing kernel only logs an error and leaves the object
         // inert.
         ComputeShader computeShader = Resources.Load<ComputeShader>("NormalsTangentsGPU");
      
         if (computeShader == null)
         {
            throw new System.Exception("NormalsTangentsGPU compute shader could not be found");
         }
      
         _calculateSurfaceTangentDirsQuadsKernel = computeShader.FindKernel("CalculateSurfaceTangentDirsQuads");
         _calculateSurfaceTangentDirsTrianglesKernel = computeShader.FindKernel("CalculateSurfaceTangentDirsTriangles");
      
         _calculateVertexTangentsQuadsAndTrianglesKernel = computeShader.FindKernel("CalculateVertexTangentsQuadsAndTriangles");
         _calculateVertexTangentsQuadsKernel = computeShader.FindKernel("CalculateVertexTangentsQuads");
         _calculateVertexTangentsTrianglesKernel = computeShader.FindKernel("CalculateVertexTangentsTriangles");

         // All kernels are checked before the shader is stored, so a shader lacking any of them
         // leaves the field null and _valid false.
         if (_calculateSurfaceTangentDirsQuadsKernel == -1 ||
             _calculateSurfaceTangentDirsTrianglesKernel == -1 ||
             _calculateVertexTangentsQuadsAndTrianglesKernel == -1 ||
             _calculateVertexTangentsQuadsKernel == -1 ||
             _calculateVertexTangentsTrianglesKernel == -1)
         {
            Debug.LogError("Compute Shader does not have RecalcTangents* kernels");
            return;
         }
         #endregion
         
         // success
         this.computeShader = computeShader;
         
         #region calculate thread groups
         
         {
            var vertCount = vertTriangleCounts.Length;
            
            // Rounded-up division: 1000 vertices give 1000 / 256 = 3 with remainder 232, so a
            // fourth group covers the last 232.
            numVertThreadGroups = (vertCount) / vertGroupSize;
         
            if (((vertCount) % vertGroupSize) != 0)
            {
               numVertThreadGroups++;
            }
         }
         
         {
            // Integer division drops a trailing partial quad: 10 indices give 2 quads.
            var quadCount = quads.Length / 4;
            
            numQuadThreadGroups = quadCount / surfaceGroupSize;

            if ((quadCount % surfaceGroupSize) != 0)
            {
               numQuadThreadGroups++;
            } 
         }
         
         {
            // A zero count gives zero groups, which is harmless because the matching pass is
            // skipped when _hasTriangles is false.
            var triangleCount = tris.Length / 3;
            
            numTriangleThreadGroups = triangleCount / surfaceGroupSize;

            if ((triangleCount % surfaceGroupSize) != 0)
            {
               numTriangleThreadGroups++;
            } 
         }
         
         #endregion

         #region create buffers

         // With fewer than four indices no quad buffers are created, and these fields stay null
         // for Release to skip.
         if (quads.Length / 4 != 0)
         {
            _hasQuads = true;
            
            var quadCount = quads.Length / 4;
            
            // Only quadCount * 4 indices are allocated, and only that many are copied, so any
            // leftover indices in quads are ignored.
            _quadsBuffer = new ComputeBuffer(quadCount * 4, sizeof(int));
            _quadsBuffer.SetData(quads, 0, 0, quadCount * 4);
         
            _vertQuadsBuffer = new ComputeBuffer(vertQuads.Length, sizeof(int));
            _vertQuadsBuffer.SetData(vertQuads);

            // Even here the vertex count comes from the triangle-count array, so a quad-only mesh
            // must still pass vertTriangleCounts with one entry per vertex.
            var vertCount = vertTriangleCounts.Length;
            
            _vertQuadsStartIndicesBuffer = new ComputeBuffer(vertCount, sizeof(int));
            _vertQuadsStartIndicesBuffer.SetData(vertQuadsStartIndices);
         
            _vertQuadCountsBuffer = new ComputeBuffer(vertCount, sizeof(int));
            _vertQuadCountsBuffer.SetData(vertQuadCounts);
         
            // One 24-byte entry per quad, left for the GPU to fill; no data is uploaded.
            _quadTangentDirsBuffer = new ComputeBuffer(quadCount, sizeof(float) * 3 * 2);
         }

         // Same layout as the quad block with three indices per face; a trailing partial triangle
         // is dropped the same way.
         if (tris.Length / 3 != 0)
         {
            _hasTriangles = true;
            
            var triangleCount = tris.Length / 3;
            
            _trianglesBuffer = new ComputeBuffer(triangleCount * 3, sizeof(int));
            _trianglesBuffer.SetData(tris, 0, 0, triangleCount * 3);
         
            _vertTrianglesBuffer = new ComputeBuffer(vertTriangles.Length, sizeof(int));
            _vertTrianglesBuffer.SetData(vertTriangles);

            var vertCount = vertTriangleCounts.Length;
            
            _vertTrianglesStartIndicesBuffer = new ComputeBuffer(vertCount, sizeof(int));
            _vertTrianglesStartIndicesBuffer.SetData(vertTrianglesStartIndices);
         
            _vertTriangleCountsBuffer = new ComputeBuffer(vertCount, sizeof(int));
            _vertTriangleCountsBuffer.SetData(vertTriangleCounts);

            _triangleTangentDirsBuffer = new ComputeBuffer(triangleCount, sizeof(float) * 3 * 2);
         }
         
         var vertexCount = vertTriangleCounts.Length;
         // Uploaded only here, one Vector2 (8 bytes) per vertex; RecalculateTangents just binds
         // it.
         _uvBuffer = new ComputeBuffer(vertexCount, sizeof(float) * 2);
         _uvBuffer.SetData(uvs);
         #endregion

         _valid = true;
      }

      /// <summary>
      /// Buffers are bound on every call because vertsBuffer arrives per call. The face passes are
      /// dispatched first, since the vertex pass reads the per-face buffers they are bound to
      /// write.
      /// </summary>
      public void RecalculateTangents (GraphicsBuffer vertsBuffer)
      {
         if (_valid)
         {
            if (_hasQuads)
            {
               // setup surface tangent dirs quads
               {
                  // The same vertsBuffer is bound as vertexDataIn here and as vertexDataOut in the
                  // vertex pass.
                  computeShader.SetBuffer(_calculateSurfaceTangentDirsQuadsKernel,"vertexDataIn", vertsBuffer);
                  computeShader.SetBuffer(_calculateSurfaceTangentDirsQuadsKernel, "quadsIn", _quadsBuffer);
                  computeShader.SetBuffer(_calculateSurfaceTangentDirsQuadsKernel, "uvIn", _uvBuffer);
                  
                  computeShader.SetBuffer(_calculateSurfaceTangentDirsQuadsKernel, "quadTangentDirsOut", _quadTangentDirsBuffer);

                  computeShader.Dispatch(_calculateSurfaceTangentDirsQuadsKernel, numQuadThreadGroups, 1, 1);
               }
            }
            
            if (_hasTriangles)
            {
               // setup surface tangent dirs triangles
               {
                  computeShader.SetBuffer(_calculateSurfaceTangentDirsTrianglesKernel, "vertexDataIn", vertsBuffer);
                  computeShader.SetBuffer(_calculateSurfaceTangentDirsTrianglesKernel, "trianglesIn", _trianglesBuffer);
                  computeShader.SetBuffer(_calculateSurfaceTangentDirsTrianglesKernel, "uvIn", _uvBuffer);
                  
                  computeShader.SetBuffer(_calculateSurfaceTangentDirsTrianglesKernel, "triangleTangentDirsOut", _triangleTangentDirsBuffer);

                  computeShader.Dispatch(_calculateSurfaceTangentDirsTrianglesKernel, numTriangleThreadGroups, 1, 1);
               }
            }
            
            // With both face types present, one combined kernel reads both per-face buffers, so
            // only one vertex pass is dispatched.
            if (_hasQuads && _hasTriangles)
            {
               // setup calculate vertex tangents quads/triangles
               {
                  computeShader.SetBuffer(_calculateVertexTangentsQuadsAndTrianglesKernel, "vertQuadsIn", _vertQuadsBuffer);
                  computeShader.SetBuffer(_calculateVertexTangentsQuadsAndTrianglesKernel, "vertQuadsStartIndices", _vertQuadsStartIndicesBuffer);
                  computeShader.SetBuffer(_calculateVertexTangentsQuadsAndTrianglesKernel, "vertQuadCounts", _vertQuadCountsBuffer);
            
                  computeShader.SetBuffer(_calculateVertexTangentsQuadsAndTrianglesKernel, "quadTangentDirsIn", _quadTangentDirsBuffer);
         
                  computeShader.SetBuffer(_calculateVertexTangentsQuadsAndTrianglesKernel, "vertTrianglesIn", _vertTrianglesBuffer);
                  computeShader.SetBuffer(_calculateVertexTangentsQuadsAndTrianglesKernel, "vertTrianglesStartIndices", _vertTrianglesStartIndicesBuffer);
                  computeShader.SetBuffer(_calculateVertexTangentsQuadsAndTrianglesKernel, "vertTriangleCounts", _vertTriangleCountsBuffer);
         
                  computeShader.SetBuffer(_calculateVertexTangentsQuadsAndTrianglesKernel, "triangleTangentDirsIn", _triangleTangentDirsBuffer);
         
                  computeShader.SetBuffer(_calculateVertexTangentsQuadsAndTrianglesKernel, "vertexDataOut", vertsBuffer);
                  
                  computeShader.Dispatch(_calculateVertexTangentsQuadsAndTrianglesKernel, numVertThreadGroups, 1, 1);
               }
            }
            else if (_hasQuads) // setup calculate vertex tangents quads
            {
               // Quad-only path: the triangle buffers are null here and are never bound.
               computeShader.SetBuffer(_calculateVertexTangentsQuadsKernel, "vertQuadsIn", _vertQuadsBuffer);
               computeShader.SetBuffer(_calculateVertexTangentsQuadsKernel, "vertQuadsStartIndices", _vertQuadsStartIndicesBuffer);
               computeShader.SetBuffer(_calculateVertexTangentsQuadsKernel, "vertQuadCounts", _vertQuadCountsBuffer);
            
               computeShader.SetBuffer(_calculateVertexTangentsQuadsKernel, "quadTangentDirsIn", _quadTangentDirsBuffer);
         
               computeShader.SetBuffer(_calculateVertexTangentsQuadsKernel, "vertexDataOut", vertsBuffer);
                  
               computeShader.Dispatch(_calculateVertexTangentsQuadsKernel, numVertThreadGroups, 1, 1);
            }
            else if (_hasTriangles) // setup calculate vertex tangents triangles
            {
               // Triangle-only path: the quad buffers are null here and are never bound.
               computeShader.SetBuffer(_calculateVertexTangentsTrianglesKernel, "vertTrianglesIn", _vertTrianglesBuffer);
               computeShader.SetBuffer(_calculateVertexTangentsTrianglesKernel, "vertTrianglesStartIndices", _vertTrianglesStartIndicesBuffer);
               computeShader.SetBuffer(_calculateVertexTangentsTrianglesKernel, "vertTriangleCounts", _vertTriangleCountsBuffer);
         
               computeShader.SetBuffer(_calculateVertexTangentsTrianglesKernel, "triangleTangentDirsIn", _triangleTangentDirsBuffer);
         
               computeShader.SetBuffer(_calculateVertexTangentsTrianglesKernel, "vertexDataOut", vertsBuffer);
                  
               computeShader.Dispatch(_calculateVertexTangentsTrianglesKernel, numVertThreadGroups, 1, 1);
            }
         }
      }

      /// <summary>
      /// Frees only the buffers this object created; the vertsBuffer passed to RecalculateTangents
      /// belongs to the caller and is not touched. Each field is nulled after release, so
      /// never-created buffers and a second call are both skipped.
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
         
         if (_uvBuffer != null)
         {
            _uvBuffer.Release();
            _uvBuffer = null;
         }
         
         if (_quadTangentDirsBuffer != null)
         {
            _quadTangentDirsBuffer.Release();
            _quadTangentDirsBuffer = null;
         }
         
         if (_triangleTangentDirsBuffer != null)
         {
            _triangleTangentDirsBuffer.Release();
            _triangleTangentDirsBuffer = null;
         }
      }
   }
}
