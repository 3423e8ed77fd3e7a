/*
 * Finds installed platform versions by probing the program folders, and turns the user's bases
 * list, read through V8iFile, into names paired with launch arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObleRio
{
    /// <summary>Kompüterdə quraşdırılmış 1C platformaları və istifadəçinin bazalar siyahısı.</summary>
    public static class KyOneC
    {
        public class Platform
        {
            public string Exe;
            public string Version;
            public override string ToString() { return Version; }
        }

        public class Base
        {
            public string Name;
            public string Arg;      // /F"yol", /S"server\baza" və ya /WS"ünvan"
            public override string ToString() { return Name; }
        }

        /// <summary>Program Files\1cv8\&lt;versiya&gt;\bin\1cv8.exe, hər iki Program Files-da, hər versiya bir dəfə, ən yenisi birinci.</summary>
        public static List<Platform> Platforms()
        {
            var list = new List<Platform>();
            // Distinct drops a repeat when both special folders give the same path.
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }.Distinct())
            {
                var dir = Path.Combine(root, "1cv8");
                if (!Directory.Exists(dir)) continue;
                foreach (var d in Directory.GetDirectories(dir))
                {
                    var exe = Path.Combine(d, "bin", "1cv8.exe");
                    var ver = Path.GetFileName(d);
                    // A version folder counts only with bin\1cv8.exe inside; a version already
                    // found under an earlier root is not added again.
                    if (File.Exists(exe) && !list.Any(p => p.Version == ver)) list.Add(new Platform { Exe = exe, Version = ver });
                }
            }
            // Versions compare as numbers, so 8.3.22 comes before 8.3.9; names that do not parse
            // sort as 0.0 and go last.
            return list.OrderByDescending(p => System.Version.TryParse(p.Version, out var v) ? v : new Version()).ToList();
        }

        /// <summary>İstifadəçinin ibases.v8i siyahısındakı bazalar; siyahı yoxdursa boş.</summary>
        public static List<Base> Bases()
        {
            // A missing list gives an empty list instead of an error.
            if (!File.Exists(V8iFile.DefaultPath)) return new List<Base>();
            // Any kind other than Fayl or Server is treated as a web base and gets /WS.
            return V8iFile.Load(V8iFile.DefaultPath).Select(e => new Base
            {
                Name = e.Name,
                Arg = e.Kind == "Fayl" ? "/F\"" + e.FilePath + "\"" : e.Kind == "Server" ? "/S\"" + e.Server + "\\" + e.Ref + "\"" : "/WS\"" + e.Ws + "\"",
            }).ToList();
        }
    }
}
