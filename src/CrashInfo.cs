/*
 * Builds a short crash summary for the game, either by parsing a crash report file or, when none
 * is recent, from a Windows crash dump or the process exit code. FromReport takes the exception
 * code and fault address from the report and, where it can, turns the address into a module name
 * plus offset. AfterExit returns null when nothing suggests a crash.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace JalsaNex {
    public sealed class CrashInfo {
        public DateTime Time;
        public string Code="",Where="",ReportPath;
        public string Summary{get{return Where.Length>0?(Code+" at "+Where):Code;}}
        /// <summary>
        /// Captures the eight hex digits of the code and, optionally, the name written after them
        /// on the same line.
        /// </summary>
        static readonly Regex CodeLine=new Regex(@"^Exception code:\s*([0-9A-Fa-f]{8})[ \t]*(\S*)",RegexOptions.Multiline);
        static readonly Regex FaultLine=new Regex(@"^Fault address:\s*([0-9A-Fa-f]{8})",RegexOptions.Multiline);
        /// <summary>
        /// Module lines give a hex start address with an h suffix, a decimal size, then the module
        /// name.
        /// </summary>
        static readonly Regex ModuleLine=new Regex(@"^([0-9A-Fa-f]{8})h\s+(\d+)\s+(\S+)",RegexOptions.Multiline);

        public static CrashInfo FromReport(string path){
            CrashInfo info=new CrashInfo{ReportPath=path,Time=File.GetLastWriteTime(path)};
            string text=File.ReadAllText(path,GameSpy.Text);
            Match code=CodeLine.Match(text);
            // The named form is preferred over the hex code; with no code line at all the code is
            // just "Crash".
            info.Code=code.Success?(code.Groups[2].Value.Length>0?code.Groups[2].Value:code.Groups[1].Value):"Crash";
            Match fault=FaultLine.Match(text);
            if(fault.Success){
                uint address=uint.Parse(fault.Groups[1].Value,NumberStyles.HexNumber);
                info.Where=fault.Groups[1].Value;
                foreach(Match module in ModuleLine.Matches(text)){
                    uint start=uint.Parse(module.Groups[1].Value,NumberStyles.HexNumber);
                    ulong size=ulong.Parse(module.Groups[2].Value,CultureInfo.InvariantCulture);
                    // Start 0x00400000 with size 2000000 covers the address 0x00412345, giving
                    // "module+0x12345". The sum is a ulong, so a module at the top of memory
                    // cannot wrap.
                    if(address>=start&&address<start+size){
                        info.Where=module.Groups[3].Value+"+0x"+(address-start).ToString("X",CultureInfo.InvariantCulture);
                        break;
                    }
                }
            }
            return info;
        }

        public static CrashInfo AfterExit(string game,DateTime started,int processId,int exitCode){
            string report=Path.Combine(game,"igi2.RPT");
            // A report written up to 2 s before the recorded start still counts as belonging to
            // this run.
            if(File.Exists(report)&&File.GetLastWriteTime(report)>=started.AddSeconds(-2))
                return FromReport(report);
            CrashInfo info=new CrashInfo{Time=DateTime.Now};
            if(File.Exists(Path.Combine(Reports.CrashDumpFolder,"igi2.exe."+processId+".dmp")))
                info.Code="Crash (Windows saved a crash dump)";
            else if((uint)exitCode>=0xC0000000)
                info.Code="Crashed with 0x"+((uint)exitCode).ToString("X8",CultureInfo.InvariantCulture);
            else
                return null;
            return info;
        }
    }
}
