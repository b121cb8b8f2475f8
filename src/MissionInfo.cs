/*
 * Builds the mission list for a game folder. Load walks every MISSIONS\<area>\<folder> that holds
 * a mission.qvm and has Parse read the id, name and description keys, area and folder name from
 * it. It then replaces the name and description keys with text that Texts reads from the English
 * missions.res, and keeps the key when no text matches. Files that fail to read or parse are
 * skipped, and the result is sorted by Id.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JalsaNex {
public sealed class MissionInfo {
 public int Id;
 public string Name = "", Description = "", Folder = "", Area = "", FolderName = "";
 public bool Multiplayer { get { return Area.Equals("multiplayer", StringComparison.OrdinalIgnoreCase); } }
}

public static class Missions {
 public static List<MissionInfo> Load(string game) {
  var missions = new List<MissionInfo>();
  string root = Path.Combine(game, "MISSIONS");
  if (!Directory.Exists(root)) return missions;
  var texts = Texts(game);
  foreach (string area in Directory.GetDirectories(root)) foreach (string folder in Directory.GetDirectories(area)) {
   string file = Path.Combine(folder, "mission.qvm");
   if (!File.Exists(file)) continue;
   MissionInfo m;
   try { m = Parse(File.ReadAllBytes(file)); } catch (IOException) { continue; }
   if (m == null) continue;
   // Makes Folder relative to the game path: a game path of "C:\G\" trims to "C:\G" (4 chars), so
   // "C:\G\MISSIONS\a\b" becomes "MISSIONS\a\b".
   m.Folder = folder.Substring(game.TrimEnd('\\').Length + 1);
   m.Name = Text(texts, m.Name); m.Description = Text(texts, m.Description);
   // Values read from the qvm win; directory names only fill in blanks.
   if (m.Area.Length == 0) m.Area = Path.GetFileName(area).ToLowerInvariant();
   if (m.FolderName.Length == 0) m.FolderName = Path.GetFileName(folder).ToLowerInvariant();
   missions.Add(m);
  }
  missions.Sort(delegate (MissionInfo a, MissionInfo b) { return a.Id.CompareTo(b.Id); });
  return missions;
 }
 static string Text(Dictionary<string, string> texts, string key) { string v; return texts.TryGetValue(key, out v) ? v : key; }

 public static MissionInfo Parse(byte[] qvm) {
  // Needs at least the 52-byte header, starting with ASCII "LOOP".
  if (qvm.Length < 52 || System.Text.Encoding.ASCII.GetString(qvm, 0, 4) != "LOOP") return null;
  int instructionsOffset = BitConverter.ToInt32(qvm, 28), dataOffset = BitConverter.ToInt32(qvm, 32), dataLength = BitConverter.ToInt32(qvm, 36);
  int litOffset = BitConverter.ToInt32(qvm, 44), litLength = BitConverter.ToInt32(qvm, 48);
  if (instructionsOffset < 0 || dataOffset < 0 || dataLength < 0 || dataLength > 4096 || litOffset < 0 || litLength < 0
   || instructionsOffset + dataLength > qvm.Length || litOffset + litLength > qvm.Length) return null;
  var literals = new List<string>();
  // Each 4-byte entry is an offset, relative to dataOffset, of a zero-terminated Latin-1 string; a
  // string with no terminator runs to the end of the file.
  for (int i = 0; i < dataLength / 4; ++i) {
   int start = dataOffset + BitConverter.ToInt32(qvm, instructionsOffset + i * 4);
   if (start < 0 || start >= qvm.Length) return null;
   int end = Array.IndexOf(qvm, (byte)0, start);
   literals.Add(System.Text.Encoding.GetEncoding(28591).GetString(qvm, start, (end < 0 ? qvm.Length : end) - start));
  }
  // Looks for a byte 7 followed by an argument count. Counts outside 13..32, or tables that
  // overrun the region, are passed over. The first accepted match decides the result.
  for (int i = litOffset; i + 5 <= litOffset + litLength; ++i) if (qvm[i] == 7) {
   int argCount = BitConverter.ToInt32(qvm, i + 1);
   if (argCount < 13 || argCount > 32 || i + 5 + argCount * 4 > litOffset + litLength) continue;
   var args = new object[argCount];
   for (int a = 0; a < argCount; ++a) {
    // Each argument points, relative to litOffset, at a tagged value: 9 is a one-byte int, 21 and
    // 22 are 0 and 1, and 15 indexes the literals; other tags stay null.
    int p = litOffset + BitConverter.ToInt32(qvm, i + 5 + a * 4);
    if (p < litOffset || p + 1 >= litOffset + litLength) return null;
    switch (qvm[p]) {
     case 9: args[a] = (int)qvm[p + 1]; break;
     case 21: args[a] = 0; break;
     case 22: args[a] = 1; break;
     case 15: args[a] = qvm[p + 1] < literals.Count ? literals[qvm[p + 1]] : null; break;
    }
   }
   // A bad match returns null rather than resuming the scan. Arguments 6, 11 and 12 give the
   // description, area and folder name.
   if (!(args[0] is int) || !(args[5] is string)) return null;
   return new MissionInfo { Id = (int)args[0], Name = (string)args[5], Description = args[6] as string ?? "", Area = (args[11] as string ?? "").ToLowerInvariant(), FolderName = (args[12] as string ?? "").ToLowerInvariant() };
  }
  return null;
 }
 static Dictionary<string, string> Texts(string game) {
  var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  string file = Path.Combine(game, @"LANGUAGE\english\missions.res");
  if (!File.Exists(file)) return texts;
  byte[] res;
  try { res = File.ReadAllBytes(file); } catch (IOException) { return texts; }
  if (res.Length < 36 || System.Text.Encoding.ASCII.GetString(res, 0, 4) != "ILFF" || System.Text.Encoding.ASCII.GetString(res, 16, 4) != "IRES") return texts;
  int p = 20; string key = null;
  // Each record has a 4-byte type, an entry size at +4, a record size at +12 and its payload at
  // +16; guard caps the walk at 100000 records.
  for (int guard = 0; guard < 100000 && p + 16 <= res.Length; ++guard) {
   string type = System.Text.Encoding.ASCII.GetString(res, p, 4);
   int entrySize = BitConverter.ToInt32(res, p + 4), recordSize = BitConverter.ToInt32(res, p + 12);
   if (entrySize < 0 || p + 16 + entrySize > res.Length) break;
   int end = Array.IndexOf(res, (byte)0, p + 16, entrySize), length = (end < 0 ? p + 16 + entrySize : end) - (p + 16);
   if (type == "NAME") {
    key = System.Text.Encoding.ASCII.GetString(res, p + 16, length);
    // Drops everything up to the first ':' and then the first '/', so "a:b/c" becomes "c"; without
    // them IndexOf gives -1 and the key stays whole.
    key = key.Substring(key.IndexOf(':') + 1); key = key.Substring(key.IndexOf('/') + 1);
   } else if (type == "CSTR" && key != null) {
    string value;
    // Strict UTF-8 throws on invalid bytes, which triggers the GameSpy.Text fallback. Clearing key
    // means a CSTR only counts right after a NAME, and a later duplicate key overwrites the
    // earlier one.
    try { value = new System.Text.UTF8Encoding(false, true).GetString(res, p + 16, length); }
    catch (ArgumentException) { value = GameSpy.Text.GetString(res, p + 16, length); }
    texts[key] = value; key = null;
   }
   // A non-positive size would never advance p, so the walk stops.
   if (recordSize <= 0) break;
   p += recordSize;
  }
  return texts;
 }
}

public sealed class ModInfo {
 public bool Enabled;
 public string Id = "", Folder = "", Name = "", Author = "", Version = "", Description = "";
 public List<string> Files = new List<string>();
}

public sealed class PluginInfo { public bool Enabled; public string FileName = "", Path = "", Version = "", Note = ""; }
public sealed class ModException : Exception { public ModException(string message) : base(message) { } }
}
