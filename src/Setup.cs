/*
 * A launcher that reads a signed release description, checks its RSA signature against a public
 * key embedded in the assembly, installs the listed packages into a cache folder, and then starts
 * a Python program from them. Main holds a named mutex while it works, then picks a mode from its
 * first argument: a daily or manual update check, an optional component install, or a normal
 * launch. Offer asks the user and runs Install for each missing package on a background task
 * behind a small progress form. Activate stores the accepted description in active.xml, where
 * Current reads it back on later runs, and Studio builds the process that Main starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using System.Windows.Forms;

class Package {
    public string Id, FileName, Hash, DownloadUrl;
    public long Bytes;
    /// <summary>
    /// The folder name joins the id with the first 32 hex characters of the hash, so a release with
    /// a different archive gets a new folder, for example "components\gpu-" followed by those 32
    /// characters.
    /// </summary>
    public string Location { get { return Path.Combine(Setup.Cache, Id + "-" + Hash.Substring(0, 32)); } }
    public bool Installed {
        get {
            // A package counts as installed only when its one marker file exists inside Location;
            // an unknown id gives a null marker and so false.
            string marker=Id=="core"?"python.exe":Id=="app"?"main.py":Id=="gpu"?"cublas64_12.dll":Id=="speakers"?Path.Combine("torch","__init__.py"):null;
            return marker!=null && File.Exists(Path.Combine(Location,marker));
        }
    }
}

class Release {
    public string Envelope, Notes;
    public Version Version;
    public Dictionary<string,Package> Packages=new Dictionary<string,Package>();
    /// <summary>
    /// The signature is checked over the raw base64-decoded data bytes before that data is parsed
    /// as a manifest, and a mismatch throws InvalidDataException.
    /// </summary>
    public static Release Parse(string envelope) {
        var root=XElement.Parse(envelope);
        byte[] data=Convert.FromBase64String(root.Element("data").Value), signature=Convert.FromBase64String(root.Element("signature").Value);
        using(var key=Assembly.GetExecutingAssembly().GetManifestResourceStream("publisher.xml"))
        using(var reader=new StreamReader(key))
        using(var rsa=new RSACryptoServiceProvider()) {
            // With PersistKeyInCsp off, the imported public key is not kept in a Windows key
            // container after disposal.
            rsa.PersistKeyInCsp=false; rsa.FromXmlString(reader.ReadToEnd());
            if(!rsa.VerifyData(data, "SHA256", signature)) throw new InvalidDataException("Invalid Afterword release signature.");
        }
        var manifest=XElement.Parse(Encoding.UTF8.GetString(data));
        var release=new Release{Envelope=envelope, Version=Version.Parse((string)manifest.Attribute("version")), Notes=(string)manifest.Element("notes")};
        foreach(var element in manifest.Elements("package")) {
            var pkg=new Package{Id=(string)element.Attribute("id"), FileName=(string)element.Attribute("file"), Hash=(string)element.Attribute("sha"), DownloadUrl=(string)element.Attribute("url"), Bytes=(long)element.Attribute("bytes")};
            bool knownId=pkg.Id=="core"||pkg.Id=="app"||pkg.Id=="gpu"||pkg.Id=="speakers";
            // Each package needs one of the four ids, a bare file name with no directory part, a
            // 64-character uppercase hex SHA-256 and a positive size.
            if(!knownId || pkg.FileName != Path.GetFileName(pkg.FileName) || !Regex.IsMatch(pkg.Hash,"^[A-F0-9]{64}$") || pkg.Bytes<=0)
                throw new InvalidDataException("Invalid release package.");
            // Dictionary.Add throws on a repeated id, so together with the count check below each
            // of the four ids appears exactly once.
            release.Packages.Add(pkg.Id,pkg);
        }
        if(release.Packages.Count!=4) throw new InvalidDataException("Incomplete release.");
        return release;
    }
}

static class Setup {
    public static readonly string Root=AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Cache=Path.Combine(Root,"components");
    static readonly string Active=Path.Combine(Cache,"active.xml");

    /// <summary>
    /// A folder path in release-source.txt is turned into its release.xml, so "D:\rel" becomes a
    /// file URI for D:\rel\release.xml; plain http is accepted only for loopback hosts.
    /// </summary>
    public static Uri Source() {
        string address=File.ReadAllText(Path.Combine(Root,"release-source.txt")).Trim().TrimStart('\uFEFF');
        if(Directory.Exists(address)) address=Path.Combine(Path.GetFullPath(address),"release.xml");
        var uri=new Uri(address);
        if(uri.Scheme!="https" && !uri.IsFile && !(uri.Scheme=="http" && uri.IsLoopback))
            throw new InvalidDataException("Choose an HTTPS release address or a local release folder in Setup.");
        return uri;
    }
    /// <summary>
    /// File URIs are read from disk; other URIs use a GET request with a 20-second response timeout
    /// and a 30-second read timeout.
    /// </summary>
    static Stream Open(Uri uri) {
        if(uri.IsFile) return File.OpenRead(uri.LocalPath);
        var web=(HttpWebRequest)WebRequest.Create(uri);
        web.Timeout=20000;
        web.ReadWriteTimeout=30000;
        return web.GetResponse().GetResponseStream();
    }
    public static Release Latest() {
        using(var stream=Open(Source()))
        using(var memory=new MemoryStream()) {
            // The 128 KiB limit is checked before each write: 32 full 4096-byte reads reach
            // exactly 131072 bytes and pass, and one more byte throws.
            byte[] buffer=new byte[4096]; int count;
            while((count=stream.Read(buffer,0,buffer.Length))>0) {
                if(memory.Length+count>128*1024) throw new InvalidDataException("Release description is too large.");
                memory.Write(buffer,0,count);
            }
            return Release.Parse(Encoding.UTF8.GetString(memory.ToArray()));
        }
    }
    /// <summary>
    /// The stored description is verified again on every read; null means no release has been
    /// accepted yet.
    /// </summary>
    public static Release Current() { return File.Exists(Active)?Release.Parse(File.ReadAllText(Active)):null; }
    public static void Install(Package pkg, Action<string> progress) {
        if(pkg.Installed) return;
        Directory.CreateDirectory(Cache);
        // The staging folder lives under Cache, so the later Directory.Move stays on one volume;
        // the finally block deletes it through a full path, with the \\?\ prefix where the
        // separator is \ (Windows), which also removes deeply nested unpacked files.
        string prefix=Path.DirectorySeparatorChar=='\\'?"\\\\?\\":"";
        string work=Path.Combine(Cache,"stage-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
        try {
            string zip=Path.Combine(work,"download.zip");
            var source=Source();
            Uri downloadUri=new Uri(source,pkg.FileName);
            if(source.Scheme=="https" && !string.IsNullOrEmpty(pkg.DownloadUrl)) {
                downloadUri=new Uri(pkg.DownloadUrl,UriKind.Absolute);
                if(downloadUri.Scheme!="https") throw new InvalidDataException("Expected an HTTPS package address.");
            }
            using(var download=Open(downloadUri))
            using(var output=File.Create(zip)) {
                byte[] buffer=new byte[256*1024]; long done=0; int shown=-1; int count;
                while((count=download.Read(buffer,0,buffer.Length))>0) {
                    // The size is checked on every chunk, so a stream larger than declared stops
                    // at once; a shorter one fails after the loop.
                    done+=count; if(done>pkg.Bytes) throw new InvalidDataException("Unexpected file size.");
                    output.Write(buffer,0,count);
                    // Long arithmetic avoids overflow: 52428800 of 104857600 bytes gives 50, and
                    // progress is reported only when this whole percent changes.
                    int percent=(int)(100L*done/pkg.Bytes);
                    if(percent!=shown) {
                        progress("Downloading " + pkg.Id + "   " + percent + "%");
                        shown=percent;
                    }
                }
                if(done!=pkg.Bytes) throw new EndOfStreamException("Download interrupted. Reopen Afterword to retry.");
            }
            using(var verify=File.OpenRead(zip))
            using(var sha=SHA256.Create())
                if(BitConverter.ToString(sha.ComputeHash(verify)).Replace("-","")!=pkg.Hash) throw new InvalidDataException("The download did not match the signed release.");
            progress("Installing " + pkg.Id + "…");
            string expanded=Path.Combine(work,"unpacked"); Directory.CreateDirectory(expanded);
            using(var archive=ZipFile.OpenRead(zip))
            foreach(var item in archive.Entries) {
                string entryPath=item.FullName.Replace('/','\\');
                // Rooted paths, colons and any ".." segment are rejected so every entry lands
                // under the unpacked folder.
                if(Path.IsPathRooted(entryPath)||entryPath.Contains(":")||entryPath.Split('\\').Contains("..")) throw new InvalidDataException("Invalid archive path.");
                // The \\?\ prefix (Windows only) lets entries exceed the normal path length limit;
                // Cache is built from an absolute base directory, so the combined path is absolute.
                string destination=prefix+Path.Combine(expanded,entryPath);
                // An entry with an empty Name is a directory entry.
                if(item.Name.Length==0) {
                    Directory.CreateDirectory(destination);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // CreateNew throws if two entries map to the same file.
                using(var input=item.Open()) using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write)) input.CopyTo(output);
            }
            string old=Path.Combine(work,"incomplete");
            // A folder already at Location, such as one without its marker file, is moved into
            // staging; if placing the new content fails it is moved back, and otherwise it is
            // deleted with the staging folder.
            if(Directory.Exists(pkg.Location)) Directory.Move(pkg.Location,old);
            try { Directory.Move(expanded,pkg.Location); }
            catch { if(Directory.Exists(old)) Directory.Move(old,pkg.Location); throw; }
        } finally { if(Directory.Exists(work)) Directory.Delete(prefix+Path.GetFullPath(work),true); }
    }
    public static void Activate(Release release) {
        // Writing a temporary file in the same folder and then replacing or moving it swaps
        // active.xml in one step instead of leaving a half-written file.
        string staged=Path.Combine(Cache,Guid.NewGuid()+".tmp");
        File.WriteAllText(staged,release.Envelope);
        if(File.Exists(Active)) File.Replace(staged,Active,null); else File.Move(staged,Active);
    }
    public static bool Offer(Release r, string[] names, string title, bool update) {
        // Names must be package ids, since an unknown name makes the dictionary lookup throw.
        Package[] missing=names.Select(delegate(string n){ return r.Packages[n]; }).Where(delegate(Package p){ return !p.Installed; }).ToArray();
        // With update set, the prompt appears even when nothing is missing so the release notes
        // are shown; 157286400 bytes is listed as 150.0 MiB.
        if(missing.Length>0 || update) {
            string lines=string.Join("\n",missing.Select(delegate(Package p){ return string.Format("{0}   {1:N1} MiB",p.Id,p.Bytes/1048576.0); }));
            if(MessageBox.Show((update?r.Notes+"\n\n":"")+lines+"\n\nDownload and install?",title,MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return false;
        }
        if(missing.Length>0) {
            Exception failure=null;
            using(var box=new Form{Text=title,Width=400,Height=125,StartPosition=FormStartPosition.CenterScreen,ControlBox=false,Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath)})
            using(var label=new Label{Text="Preparing download…",AutoSize=true,Left=18,Top=22}) {
                box.Controls.Add(label);
                box.Shown+=delegate {
                    // Packages install one after another off the UI thread, and the first failure
                    // stops the rest; label updates and the final close are posted back with
                    // BeginInvoke, and ControlBox is off so the user cannot close the form early.
                    System.Threading.Tasks.Task.Run(delegate {
                        try {
                            foreach(Package p in missing) Install(p,delegate(string msg){ box.BeginInvoke(new Action(delegate{label.Text=msg;})); });
                        } catch(Exception ex) { failure=ex; }
                        finally { box.BeginInvoke(new Action(delegate{box.Close();})); }
                    });
                };
                box.ShowDialog();
            }
            // A failure caught on the worker is thrown again here, after the dialog has closed.
            if(failure!=null) throw failure;
        }
        return true;
    }
    /// <summary>
    /// Paths for all four packages are passed whether or not they are installed; the GPU folder
    /// goes first on PATH, and the whole envelope goes to the child in base64 so --gpu and
    /// --speakers runs started from it can read that release back.
    /// </summary>
    public static ProcessStartInfo Studio(Release r) {
        string app=r.Packages["app"].Location, gpu=r.Packages["gpu"].Location, speakers=r.Packages["speakers"].Location;
        var info=new ProcessStartInfo(Path.Combine(r.Packages["core"].Location,"python.exe"),"-B \""+Path.Combine(app,"main.py")+"\"");
        
        info.UseShellExecute=false; info.CreateNoWindow=true; info.WorkingDirectory=app;
        info.EnvironmentVariables["PYTHONPATH"]=app+";"+speakers;
        info.EnvironmentVariables["PYTHONNOUSERSITE"]="1";
        info.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"]="1";
        info.EnvironmentVariables["PYTHONUTF8"]="1";
        info.EnvironmentVariables["AFTERWORD_GPU_DIR"]=gpu;
        info.EnvironmentVariables["AFTERWORD_SPEAKERS_DIR"]=speakers;
        info.EnvironmentVariables["AFTERWORD_LAUNCHER"]=Application.ExecutablePath;
        info.EnvironmentVariables["AFTERWORD_SESSION_RELEASE"]=Convert.ToBase64String(Encoding.UTF8.GetBytes(r.Envelope));
        info.EnvironmentVariables["PATH"]=gpu+";"+info.EnvironmentVariables["PATH"];
        return info;
    }
    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        string mode=args.Length==0?"launch":args[0];
        try {
            Release running;
            // The mutex makes launcher instances in the session take turns for up to 20 minutes;
            // when WaitOne throws AbandonedMutexException, the caller still owns the mutex, so
            // work continues.
            using(var mutex=new Mutex(false,@"Local\AfterwordPackageInstall")) {
                try { if(!mutex.WaitOne(TimeSpan.FromMinutes(20))) throw new IOException("Another Afterword setup is busy."); }
                catch(AbandonedMutexException) { }
                try {
                    Directory.CreateDirectory(Cache);
                    running=Current();
                    if(mode=="--daily" || mode=="--updates") {
                        string marker=Path.Combine(Cache,"last-check");
                        // The marker is written after a successful fetch and before the prompt, so
                        // a declined update is not offered again for a day.
                        if(mode=="--daily" && File.Exists(marker) && DateTime.UtcNow-File.GetLastWriteTimeUtc(marker)<TimeSpan.FromDays(1)) return 0;
                        Release latest=Latest(); File.WriteAllText(marker,DateTime.UtcNow.ToString("o"));
                        if(running==null || latest.Version>running.Version) {
                            // Core and app are always offered; an optional part is included only
                            // if the running release already has it installed.
                            string[] offered=latest.Packages.Keys.Where(delegate(string n){ return n=="app" || n=="core" || (running!=null && running.Packages[n].Installed); }).ToArray();
                            if(Offer(latest,offered,"Afterword "+latest.Version,true)) {
                                Activate(latest);
                                MessageBox.Show("Your update will open the next time you launch Afterword.","Afterword");
                            }
                        } else if(mode=="--updates") MessageBox.Show("Afterword "+running.Version+" is up to date.","Afterword");
                        return 0;
                    }
                    if(mode=="--gpu" || mode=="--speakers") {
                        string encoded=Environment.GetEnvironmentVariable("AFTERWORD_SESSION_RELEASE");
                        // The release passed by the running tool is preferred over active.xml, so
                        // the new part matches that session; Substring(2) turns "--gpu" into
                        // "gpu".
                        Release release=encoded==null?running:Release.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)));
                        if(release==null) throw new IOException("Open Afterword to complete initial setup.");
                        return Offer(release,new string[]{mode.Substring(2)},"Set up "+(mode=="--gpu"?"GPU acceleration":"speaker identification"),false)?0:2;
                    }
                    // Unknown arguments exit with 2, the same code used when the user declines.
                    if(mode!="launch") return 2;
                    if(running==null) running=Latest();
                    if(!Offer(running,new string[]{"app","core"},"Set up Afterword transcription",false)) return 2;
                    Activate(running);
                } finally { mutex.ReleaseMutex(); }
            }
            // The update check runs in a separate instance after the mutex is released, so it
            // waits its turn without delaying the launch.
            Process.Start(new ProcessStartInfo(Application.ExecutablePath,"--daily"){UseShellExecute=false});
            using(var p=Process.Start(Studio(running))) { p.WaitForExit(); return p.ExitCode; }
        } catch(Exception ex) {
            // Daily checks fail silently; every other mode shows the error and exits with 1.
            if(mode!="--daily") MessageBox.Show(ex.Message+"\n\nCheck the release location and try again.","Afterword",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            return 1;
        }
    }
}
