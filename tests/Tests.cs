/*
 * Each job runs Setup.exe as a process, as a user starts it, from the test output folder where the
 * build puts it; the rules that the jobs rest on are called in the same folder through Setup's own
 * methods. Releases are made and signed by stubs/make-release.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Xunit;

public class SetupTests {
    /// <summary>
    /// Built once when the class is first used and shared by every test; tests that alter a release
    /// call Copy first, so this folder stays as make-release signed it.
    /// </summary>
    static readonly string Signed=MakeRelease(null);

    // A zip that prepare leaves in the new folder is signed as it is.
    static string MakeRelease(Action<string> prepare) {
        // The "N" format gives 32 hex digits with no dashes, so each call gets a fresh, unique
        // folder under the temp path.
        string dir=Path.Combine(Path.GetTempPath(),"release-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
        if(prepare!=null) prepare(dir);
        // Climbs four levels up from Setup.Root, the test output folder, to reach
        // stubs/make-release.
        string script=Path.GetFullPath(Path.Combine(Setup.Root,"..","..","..","..","stubs","make-release"));
        // Passes the folder, version 1.0 and the notes text to make-release; any nonzero exit
        // fails the calling test.
        using(var p=Process.Start(new ProcessStartInfo("bash","\""+script+"\" \""+dir+"\" 1.0 Notes"){UseShellExecute=false})) { p.WaitForExit(); Assert.Equal(0,p.ExitCode); }
        return dir;
    }
    /// <summary>
    /// The top-level files of the source folder are copied in before make-release runs, so a test
    /// can edit the copy afterwards without touching Signed.
    /// </summary>
    static string Copy(string from) { return MakeRelease(delegate(string dir){ foreach(var f in Directory.GetFiles(from)) File.Copy(f,Path.Combine(dir,Path.GetFileName(f))); }); }
    static void Zip(string dir, string id, string entry, string text) {
        // Writes a zip named after the package id, holding one entry with the given text.
        using(var zip=ZipFile.Open(Path.Combine(dir,id+".zip"),ZipArchiveMode.Create))
        using(var writer=new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(text);
    }
    // Every test starts from an empty cache, with release-source.txt naming its release.
    static void Use(string source) {
        // Clears packages and the daily marker left by earlier tests.
        if(Directory.Exists(Setup.Cache)) Directory.Delete(Setup.Cache,true);
        Directory.CreateDirectory(Setup.Cache);
        // The source may be a URL, a release folder or a path to a description file, as the tests
        // below use all three.
        File.WriteAllText(Path.Combine(Setup.Root,"release-source.txt"),source);
    }
    // A run that waits on a dialog fails the test instead of hanging it.
    static int Run(string args, string session=null) {
        // UseShellExecute must be false for EnvironmentVariables to be used.
        var info=new ProcessStartInfo(Path.Combine(Setup.Root,"Setup.exe"),args){UseShellExecute=false};
        if(session!=null) info.EnvironmentVariables["AFTERWORD_SESSION_RELEASE"]=session;
        using(var p=Process.Start(info)) {
            // Kills the process after 60 seconds and throws, so the test fails rather than waiting
            // forever.
            if(!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("Setup "+args+" waited on a dialog."); }
            return p.ExitCode;
        }
    }
    /// <summary>
    /// Its last write time is what decides whether a --daily run checks again, as the daily test
    /// shows by backdating it.
    /// </summary>
    static string Marker { get { return Path.Combine(Setup.Cache,"last-check"); } }

    [Fact]
    public void LaunchStartsTheInstalledProgramAndReturnsItsExitCode() {
        // The app's main.py ends with exit code 3, which the launch must pass through.
        Use(MakeRelease(delegate(string dir){ Zip(dir,"app","main.py","raise SystemExit(3)"); }));
        var release=Setup.Latest();
        // delegate{} throws away progress text; both packages must be installed before the release
        // is activated.
        Setup.Install(release.Packages["core"],delegate{}); Setup.Install(release.Packages["app"],delegate{}); Setup.Activate(release);
        // A fresh marker lets the --daily instance that the launch starts end at once.
        File.WriteAllText(Marker,"");
        // An empty argument list is the normal launch.
        Assert.Equal(3,Run(""));
    }

    [Fact]
    public void DailyCheckRunsAtMostOnceADayAndFailsSilently() {
        Use(Signed); Setup.Activate(Setup.Latest());
        // The first daily run does the check and writes the marker.
        Assert.Equal(0,Run("--daily"));
        Assert.True(File.Exists(Marker));
        // Points the source at a file that does not exist, so a check that really runs fails.
        File.WriteAllText(Path.Combine(Setup.Root,"release-source.txt"),Path.Combine(Signed,"missing.xml"));
        // Still 0, because the marker is less than a day old and no check is done.
        Assert.Equal(0,Run("--daily"));
        File.SetLastWriteTimeUtc(Marker,DateTime.UtcNow.AddDays(-2));
        // With the marker two days old, the check runs, fails on the missing file and exits 1
        // without a dialog.
        Assert.Equal(1,Run("--daily"));
    }

    [Theory]
    [InlineData("--gpu","cublas64_12.dll",true)]
    [InlineData("--speakers","torch/__init__.py",false)]
    public void OptionalPackageIsSetUpForTheSessionReleaseElseTheActiveOne(string mode, string marker, bool session) {
        // Substring(2) drops the leading dashes, e.g. "--gpu" becomes "gpu", the package id and
        // zip name.
        Use(MakeRelease(delegate(string dir){ Zip(dir,mode.Substring(2),marker,""); }));
        var release=Setup.Latest(); Setup.Install(release.Packages[mode.Substring(2)],delegate{});
        // A session release is taken over the active one, whose package is not installed.
        Setup.Activate(session?Release.Parse(File.ReadAllText(Path.Combine(Signed,"release.xml"))):release);
        // The session release goes in as base64 of its UTF-8 envelope.
        Assert.Equal(0,Run(mode,session?Convert.ToBase64String(Encoding.UTF8.GetBytes(release.Envelope)):null));
    }

    [Fact]
    public void UnknownArgumentExitsWith2() { Use(Signed); Assert.Equal(2,Run("--bogus")); }

    [Fact]
    public void InstallUnpacksAVerifiedPackageIntoItsOwnFolder() {
        Use(Signed); var speakers=Setup.Latest().Packages["speakers"]; var shown=new List<string>();
        Setup.Install(speakers,shown.Add);
        Assert.True(speakers.Installed);
        Assert.Contains("Downloading speakers   100%",shown);
        // The cache must hold exactly one folder, the package's own Location.
        Assert.Equal(new[]{speakers.Location},Directory.GetDirectories(Setup.Cache));
    }

    [Fact]
    public void SourceRefusesHttpOffLoopbackAndTakesLoopbackOrAFolder() {
        Use("http://example.com/release.xml");
        Assert.Throws<InvalidDataException>(delegate{ Setup.Source(); });
        Use("http://localhost:8080/release.xml");
        Assert.Equal("http://localhost:8080/release.xml",Setup.Source().ToString());
        Use(Signed);
        Assert.Equal(Path.Combine(Signed,"release.xml"),Setup.Source().LocalPath);
    }

    [Fact]
    public void TamperedOrOversizedDescriptionIsRefused() {
        string dir=Copy(Signed), file=Path.Combine(dir,"release.xml"); var root=XElement.Load(file); var data=root.Element("data");
        // The version inside the signed data is changed from 1.0 to 9.0 and re-encoded without
        // being signed again.
        data.Value=Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(data.Value)).Replace("version=\"1.0\"","version=\"9.0\"")));
        File.WriteAllText(file,root.ToString()); Use(dir);
        Assert.Equal("Invalid Afterword release signature.",Assert.Throws<InvalidDataException>(delegate{ Setup.Latest(); }).Message);
        // A signed description from Signed, padded with a 131072-space comment, must be refused
        // for its size.
        File.WriteAllText(file,File.ReadAllText(Path.Combine(Signed,"release.xml")).Replace("</release>","<!--"+new string(' ',128*1024)+"--></release>"));
        Assert.Equal("Release description is too large.",Assert.Throws<InvalidDataException>(delegate{ Setup.Latest(); }).Message);
    }

    [Theory]
    [InlineData(1,"Unexpected file size.")]
    [InlineData(-1,"Download interrupted. Reopen Afterword to retry.")]
    [InlineData(0,"The download did not match the signed release.")]
    public void DownloadThatDiffersFromTheReleaseIsRefused(int change, string message) {
        string dir=Copy(Signed), zip=Path.Combine(dir,"gpu.zip"); byte[] bytes=File.ReadAllBytes(zip);
        // A change of 0 flips the lowest bit of the first byte, keeping the size; 1 appends a zero
        // byte, -1 drops the last byte.
        if(change==0) bytes[0]^=1;
        Array.Resize(ref bytes,bytes.Length+change); File.WriteAllBytes(zip,bytes);
        Use(dir); var gpu=Setup.Latest().Packages["gpu"];
        // ThrowsAny is used because each case fails with its own exception type.
        Assert.Equal(message,Assert.ThrowsAny<Exception>(delegate{ Setup.Install(gpu,delegate{}); }).Message);
        Assert.False(gpu.Installed);
        // A failed download must leave no folder behind in the cache.
        Assert.Empty(Directory.GetDirectories(Setup.Cache));
    }

    [Fact]
    public void ArchiveEntryOutsideItsFolderIsRefused() {
        // The entry "../main.py" would be written outside the package folder.
        Use(MakeRelease(delegate(string dir){ Zip(dir,"app","../main.py","print('escaped')"); }));
        var app=Setup.Latest().Packages["app"];
        Assert.Equal("Invalid archive path.",Assert.Throws<InvalidDataException>(delegate{ Setup.Install(app,delegate{}); }).Message);
        Assert.Empty(Directory.GetDirectories(Setup.Cache));
    }
}
