/*
 * Shared enums and plain structs for the skinning code: a processing mode with a validator that
 * narrows it by play state, five vertex layouts of growing size, and a serializable pair of vertex
 * indices.
 */
using System;
using UnityEngine;


namespace UltimateSkin
{
   public static class Structs
   {
      
      #region Process Option
      
      public enum ProcessOption
      {
         Cpu,
         CpuJob,
         CpuJobs,
         Gpu,
      }
      /// <summary>
      /// Outside play mode always returns Cpu; in play mode CpuJobs and Gpu become CpuJob while Cpu
      /// and CpuJob pass through, so Gpu is never returned.
      /// </summary>
      public static ProcessOption ValidateProcessOption (ProcessOption processOption)
      { 
         if (Application.isPlaying)
         {
            if (processOption == ProcessOption.CpuJobs || processOption == ProcessOption.Gpu)
            {
               return ProcessOption.CpuJob;
            }
            return processOption;
         }
         return ProcessOption.Cpu;
      }
      #endregion
      
      #region VertexBufferFormat

      /// <summary>
      /// Each value after Unknown has a VertexData struct below with the same fields in the same
      /// order.
      /// </summary>
      public enum VertexBufferFormat
      {
         Unknown,

         Position,
         PositionNormal,
         PositionNormalTangent,
         
         PositionNormalTangentUV0,
         PositionNormalTangentUV0UV5,
      }
      #endregion
      
      #region VertexData
      
      /// <summary>
      /// Struct fields are laid out in declaration order; the trailing byte counts add up to 12,
      /// 24, 40, 48 and 60 for the five structs.
      /// </summary>
      public struct VertexDataPosition
      {
         public Vector3 position; // 12
      }
      
      public struct VertexDataPositionNormal
      {
         public Vector3 position; // 12
         public Vector3 normal; // 12
      }
     
      public struct VertexDataPositionNormalTangent
      {
         public Vector3 position; // 12
         public Vector3 normal; // 12
         public Vector4 tangent; // 16
      }

      public struct VertexDataPositionNormalTangentUV0
      {
         public Vector3 position; // 12
         public Vector3 normal; // 12
         public Vector4 tangent; // 16
         public Vector2 uv0; // 8
      }
      
      public struct VertexDataPositionNormalTangentUV0UV5
      {
         public Vector3 position; // 12
         public Vector3 normal; // 12
         public Vector4 tangent; // 16
         public Vector2 uv0; // 8
         public Vector3 uv5; // 12
      }
      
      #endregion
      #region VertexMap
      
      /// <summary>
      /// Serializable lets Unity store this in serialized fields; each instance pairs a source
      /// vertex index fromVert with a target index toVert.
      /// </summary>
      [Serializable]
      public struct VertexMap
      {
         public int fromVert;
         public int toVert;
      }
      #endregion
   }
}
