/*
 * Lists the documents in a local backup folder from its index.json file, and exports one document
 * by running a bundled PHP script that decrypts it. The request goes to the script as JSON on
 * standard input. Paths are checked with RejectLinks before they are read or written. Export reads
 * the index again to get the entry's stored path, so a caller cannot supply that path.
 */
namespace ValteTec.Multifiles;

public sealed class BackupDocuments(string source,string vault,string password):IDocuments {
    /// <summary>
    /// Walks up from the full path through each parent folder and throws if any existing folder or
    /// file is a reparse point, such as a symbolic link or a junction. Parts that do not exist yet
    /// are skipped.
    /// </summary>
    public static void RejectLinks(string path){
        for(var current=Path.GetFullPath(path);
            !string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current)??"")
            if((File.Exists(current)||Directory.Exists(current)) &&
                (File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                throw new IOException("Choisissez une copie locale sans lien symbolique ni jonction.");
    }
    public async Task<List<Document>> List(){
        RejectLinks(source);string index=Path.Combine(source,"index.json");RejectLinks(index);
        // The limit is 16×1024×1024 = 16,777,216 bytes, because the whole index is read into
        // memory.
        if(new FileInfo(index).Length>16*1024*1024)
            throw new IOException("Index de sauvegarde trop volumineux.");
        using var json=JsonDocument.Parse(await File.ReadAllTextAsync(index));
        if(json.RootElement.GetProperty("version").GetInt32()!=1)
            throw new IOException("Sauvegarde incompatible.");
        return json.RootElement.GetProperty("files").EnumerateObject()
            .Select(x=>Document.Parse(x.Value)).OrderByDescending(x=>x.Created).ToList();
    }
    public async Task Export(Document file,string destination){
        RejectLinks(source);RejectLinks(destination);
        using(var index=JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(source,"index.json")))){
        var path=Document.Text(index.RootElement.GetProperty("files").GetProperty(file.Id),"path");
        // The path must be exactly five segments of 1–100 letters, digits, underscores or hyphens,
        // followed by a 32-hex-character ".mfenc" name. This rules out ".." and rooted paths
        // before the path is combined with source.
        if(!Regex.IsMatch(path,"\\A(?:[a-zA-Z0-9_-]{1,100}/){5}[a-f0-9]{32}\\.mfenc\\z"))
            throw new IOException("Chemin invalide.");RejectLinks(Path.Combine(source,path));}
        var engine=Path.Combine(AppContext.BaseDirectory,"engine");
        var start=new ProcessStartInfo(Path.Combine(engine,"php","php.exe")){UseShellExecute=false,
            CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardError=true,
            RedirectStandardOutput=true,StandardInputEncoding=new UTF8Encoding(false),
            StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
        // "-n" skips php.ini, and "-d" loads only the sodium extension.
        foreach(var item in new[]{"-n","-d","extension="+Path.Combine(engine,"php","ext","php_sodium.dll"),
            Path.Combine(engine,"desktop.php")})start.ArgumentList.Add(item);
        using var process=Process.Start(start)??throw new IOException("Moteur de récupération indisponible.");
        // Both output pipes are drained before stdin is written, so the child cannot block on a
        // full pipe.
        var stdout=process.StandardOutput.ReadToEndAsync();var stderr=process.StandardError.ReadToEndAsync();
        // This is true only if the vault's first 8 bytes read in full and equal the ASCII marker.
        var probe=new byte[8];bool named;using(var stream=File.OpenRead(vault))
            named=stream.Read(probe)==8 && Encoding.ASCII.GetString(probe)=="3DISKEY1";
        await process.StandardInput.WriteAsync(JsonSerializer.Serialize(new{source,
            vault,password,named,entry=file.Id,destination}));
        // Closing stdin gives the script its end of input.
        process.StandardInput.Close();
        // On timeout or any other failure, the process tree is killed if it is still running, and
        // the exception is rethrown.
        try{await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(5));}catch{
            if(!process.HasExited)process.Kill(true);throw;}
        // A nonzero exit throws with stderr's text if there is any. Stdout is drained and ignored.
        var error=await stderr;await stdout;if(process.ExitCode!=0)
            throw new IOException(error.Length>0?error:"Déchiffrement impossible.");
    }
    public void Dispose()=>password="";
}
