// Builds the example's binary data out of its text sources (run from the checkout's root, after
// `dotnet build stubs/GameLogic`): each folder NAME.d beside a version file becomes the bundle NAME
// (a zip archive of the folder's files, then GZip'd, as the version files' zip=c says), and the
// logic stand-in's assembly becomes logic_script_dll.unity3d, entry Alriza_logicScript.
using System;
using System.IO;
using System.IO.Compression;

string data = "examples/DownloadScene/data";
byte[] logic = File.ReadAllBytes("stubs/GameLogic/bin/Debug/net10.0/Alriza_logicScript.dll");
foreach (string folder in new[] { data + "/StreamingAssets/AssetBundles/Linux", data + "/server/cdn/AssetBundles/Linux" })
{
    foreach (string source in Directory.GetDirectories(folder, "*.d"))
    {
        MemoryStream zip = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (string file in Directory.GetFiles(source))
            {
                archive.CreateEntryFromFile(file, Path.GetFileName(file));
            }
        }
        Write(folder + "/" + Path.GetFileNameWithoutExtension(source), zip.ToArray());
    }
    MemoryStream logicZip = new MemoryStream();
    using (ZipArchive archive = new ZipArchive(logicZip, ZipArchiveMode.Create, true))
    using (Stream entry = archive.CreateEntry("Alriza_logicScript").Open())
    {
        entry.Write(logic, 0, logic.Length);
    }
    Write(folder + "/logic_script_dll.unity3d", logicZip.ToArray());
}

static void Write(string path, byte[] bytes)
{
    using (GZipStream gzip = new GZipStream(File.Create(path), CompressionLevel.Optimal))
    {
        gzip.Write(bytes, 0, bytes.Length);
    }
    Console.WriteLine("made " + path);
}
