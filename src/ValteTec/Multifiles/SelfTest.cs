namespace ValteTec.Multifiles;

/// <summary>
/// Checks one source end to end without the window: lists it, exports every document into a new
/// temporary folder and compares each length with the listed size. Returns 0, 1 on any failure,
/// 2 for a wrong argument count.
/// </summary>
internal static class SelfTest {
    public static async Task<int> Run(string[] args){
        if(args.Length!=3){
            Console.Error.WriteLine("Usage : Program.exe --self-test SOURCE COMPTE-OU-COFFRE MOT-DE-PASSE");return 2;}
        var folder=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));
        try{
            // An existing folder is a backup copy; anything else is a site address.
            using IDocuments source=Directory.Exists(args[0])?new BackupDocuments(args[0],args[1],args[2])
                :new SiteDocuments(args[0],args[1],args[2]);
            var files=await source.List();Directory.CreateDirectory(folder);
            foreach(var file in files){Console.WriteLine($"{file.Name}\t{file.Weight}\t{file.Date}\t{file.Status}");
                var path=Path.Combine(folder,file.Id);await source.Export(file,path);
                if(new FileInfo(path).Length!=file.Size)throw new IOException("Taille inattendue pour "+file.Name+".");}
            Console.WriteLine(files.Count+" document(s) vérifié(s).");return 0;
        }catch(Exception e){Console.Error.WriteLine(e.Message);return 1;}
        finally{if(Directory.Exists(folder))Directory.Delete(folder,true);}
    }
}
