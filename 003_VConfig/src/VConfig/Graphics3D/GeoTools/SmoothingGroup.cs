/*
 * Gives each vertex a separate index per smoothing group: the first group requested for a vertex
 * keeps the vertex's own id, and each further group gets a new index counted up from the original
 * vertex count.
 */
using System.Collections.Generic;
using System.Linq;

namespace VConfig.Graphics3D.GeoTools
{
  public class SmoothingGroup
  {
    private List<int>[] sg;
    private List<int>[] sg_vert;
    private int next_vert = -1;
    public SmoothingGroup(int no_vertices)
    {
      sg = new List<int>[no_vertices];
      sg_vert = new List<int>[no_vertices];
      next_vert = no_vertices;
    }

    /// <summary>
    /// With 4 vertices, GetVertex(2, 1) returns 2, GetVertex(2, 5) returns 4, and GetVertex(2, 1)
    /// again returns 2; NoVertices is then 5.
    /// </summary>
    public int GetVertex(int vert_id, int smoothing_group)
    {
      if (sg[vert_id] == null)
      {
        sg[vert_id] = new List<int>();
        sg[vert_id].Add(smoothing_group);
        sg_vert[vert_id] = new List<int>();
        sg_vert[vert_id].Add(vert_id);
        return vert_id;
      }
      for (int i = 0; i < sg[vert_id].Count; i++)
      {
        if (sg[vert_id][i] == smoothing_group)
        {
          return sg_vert[vert_id][i];
        }
      }
      sg_vert[vert_id].Add(next_vert);
      next_vert++;
      sg[vert_id].Add(smoothing_group);
      return next_vert - 1;
    }

    public int NoVertices()
    {
      return next_vert;
    }

    /// <summary>
    /// Returns an empty array until the vertex has been requested.
    /// </summary>
    public int[] GetDuplicates(int vert_id)
    {
      if (sg_vert[vert_id] != null)
      {
        return sg_vert[vert_id].ToArray();
      }
      return new int[] { };
    }
  }
}
