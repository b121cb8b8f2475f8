/*
 * Maps the renderer choice between a setting string, an enum value and a display name. Supported
 * checks whether the bundled plugin DLL offers DX11, and the write methods update the plugin's ini
 * file. Setting and Of are inverses for the three known strings.
 */
using System;
using System.IO;
using System.Text;

namespace JalsaNex {
    public static class Renderer {
        public enum Kind{Sachal,Voodoo,Direct3D8}
        public const string Ini="plugins\\igi2_unified.ini";
        public const string Section="Renderer";
        const string Dll="plugins\\igi2_unified.dll",Marker="seltavo_d3d11";

        public static Kind Of(string setting,bool graphicsFix){
            switch((setting??"").ToLowerInvariant()){
            case "dx11":return Kind.Sachal;
            case "dgvoodoo":return Kind.Voodoo;
            case "dx8":return Kind.Direct3D8;
            // Null or unknown settings fall back on graphicsFix: true picks Voodoo, false picks
            // Direct3D8.
            default:return graphicsFix?Kind.Voodoo:Kind.Direct3D8;
            }
        }
        public static string Setting(Kind kind){
            switch(kind){
            case Kind.Voodoo:return "dgvoodoo";
            case Kind.Sachal:return "dx11";
            default:return "dx8";
            }
        }

        public static bool Supported(string game){
            string path=Path.Combine(game,Dll);
            try{
                if(!File.Exists(path))return false;
                byte[] bytes=File.ReadAllBytes(path);
                byte[] marker=Encoding.ASCII.GetBytes(Marker);
                // A plain byte-by-byte search for the ASCII marker. A missing file or an IO or
                // access error counts as unsupported.
                for(int at=0;at+marker.Length<=bytes.Length;at++){
                    int k=0;while(k<marker.Length&&bytes[at+k]==marker[k])k++;
                    if(k==marker.Length)return true;
                }
            }catch(IOException){}catch(UnauthorizedAccessException){}
            return false;
        }

        public static bool WriteMode(string game,Kind kind){
            string ini=Path.Combine(game,Ini);
            if(!File.Exists(ini))return false;
            IniFile file=IniFile.Load(ini);
            // The ini takes only dx11 or dx8, so Voodoo and Direct3D8 both write dx8.
            string wanted=kind==Kind.Sachal?"dx11":"dx8";
            string current=file.Get(Section,"Mode");
            // Returns false without saving when the ini is missing or Mode already matches,
            // ignoring case and surrounding spaces. True means the file was rewritten.
            if(current!=null&&current.Trim().Equals(wanted,StringComparison.OrdinalIgnoreCase))return false;
            file.SetOrAdd(Section,"Mode",wanted);file.Save();
            return true;
        }
        public static bool WriteVSyncDefault(string game){
            string ini=Path.Combine(game,Ini);
            if(!File.Exists(ini))return false;
            IniFile file=IniFile.Load(ini);
            // An existing VSync value is kept whatever it is. The method returns true only when it
            // added 1.
            if(file.Get(Section,"VSync")!=null)return false;
            file.SetOrAdd(Section,"VSync","1");file.Save();
            return true;
        }

        public static string Name(Kind kind){
            switch(kind){
            case Kind.Voodoo:return "dgVoodoo 2";
            case Kind.Sachal:return "Sachal's DX11";
            default:return "Direct3D 8";
            }
        }
    }
}
