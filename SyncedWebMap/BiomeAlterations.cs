/*
 * Builds small JSON arrays of localized biome-alteration names for world positions, taken from the
 * world generator's biome sectors. It can skip map pixels that are not explored, and it run-length
 * packs a grid of such arrays into one UTF-8 JSON payload.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
namespace SyncedWebMap {
 internal static class BiomeAlterations {
  internal static bool Ready{get{var world=WorldGenerator.instance;return world!=null&&world.m_world!=null&&world.m_world.m_biomeData!=null&&world.m_world.m_biomeData.IsReady;}}
  internal static string ReadExplored(MapState map, Vector3 position) {
   if (!MapState.Finite(position.x) || !MapState.Finite(position.z)) return "[]";
   // Maps world coordinates to a map pixel with the map centered on the origin. For example, x=120
   // with PixelSize 12 and Size 2048 gives floor(10+1024)=1034.
   int x = (int)Math.Floor(position.x / map.PixelSize + map.Size / 2);
   int y = (int)Math.Floor(position.z / map.PixelSize + map.Size / 2);
   return x >= 0 && y >= 0 && x < map.Size && y < map.Size && map.IsExplored(x, y) ? Read(position) : "[]";
  }
  internal static string Read(Vector3 position, Dictionary<BiomeSector,string> cache=null){
   if(!Ready)return "[]";var world=WorldGenerator.instance;var sector=world.GetBiomeSector(position,false);
   // Returns "[]" where the sector's biome differs from the biome actually at this point.
   if(sector==null||sector.AltBiomes==null||sector.Biome!=world.GetBiome(position))return "[]";string cached;
   // The cache is keyed by sector, so positions within one sector share a result. Labels are
   // deduplicated case-insensitively after localization.
   if(cache!=null&&cache.TryGetValue(sector,out cached))return cached;var json=new StringBuilder("[");var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(var alteration in sector.AltBiomes){
    if(alteration==null||string.IsNullOrWhiteSpace(alteration.m_name))continue;string label=alteration.m_name.Trim();
    if(Localization.instance!=null)label=Localization.instance.Localize(label);
    if(!seen.Add(label))continue;if(json.Length>1)json.Append(',');json.Append(Wire.Json(label));
   }
   cached=json.Append(']').ToString();if(cache!=null)cache[sector]=cached;return cached;
  }
  internal static byte[] Encode(string[] cells){
   var labels=new List<string>();var ids=new Dictionary<string,int>(StringComparer.Ordinal);var runs=new StringBuilder();
   for(int i=0;i<cells.Length;){
    var value=cells[i];if(string.IsNullOrEmpty(value)||value=="[]"){i++;continue;}
    int end=i+1;while(end<cells.Length&&cells[end]==value)end++;
    int id;if(!ids.TryGetValue(value,out id)){id=labels.Count;ids.Add(value,id);labels.Add(value);}
    // Each run is [start, length, label index], and empty or "[]" cells leave gaps. For example,
    // cells A,A,[],B give runs [0,2,0],[3,1,1] with labels A,B. Labels are written unquoted.
    if(runs.Length>0)runs.Append(',');runs.Append('[').Append(i).Append(',').Append(end-i).Append(',').Append(id).Append(']');i=end;
   }
   return Encoding.UTF8.GetBytes("{\"labels\":["+string.Join(",",labels.ToArray())+"],\"runs\":["+runs+"]}");
  }
 }
}
