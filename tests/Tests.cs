/*
 * Starts a PHP site script on a free loopback port, shared by every test, and builds encrypted
 * backups by piping JSON settings to a PHP backup script. The tests then drive MainWindow,
 * SelfTest, Document, BackupDocuments and SiteDocuments against them. They check listings, exports
 * and the exact refusal messages. Wait pumps window events so that asynchronous UI work can finish
 * before the assertions read it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ValteTec.Multifiles;
using Xunit;

namespace Tests;

/// <summary>
/// The site stand-in on a free port, with an administrator and an editor.
/// </summary>
public sealed class Site:IDisposable {
    public readonly string Address;private readonly Process server;
    public Site(){
        // Binding to port 0 lets the system pick a free port, which is read and released so that
        // PHP can bind it.
        var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
        var port=((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();Address="https://localhost:"+port;
        // Each account is passed as user:password:role, which gives one administrator and one
        // editor.
        server=Process.Start(new ProcessStartInfo("php",$"{Tests.Stubs}/site.php {port} admin:pw:administrator editeur:pw:editor"){UseShellExecute=false})!;
        // Polls up to 100 times, 100 ms apart, until the server accepts a connection; if it never
        // does, construction still returns and the later tests fail.
        for(int i=0;i<100;i++)try{using var client=new TcpClient("127.0.0.1",port);break;}catch(SocketException){Thread.Sleep(100);}
    }
    /// <summary>
    /// Runs once, after the last test in the class, because xUnit owns the fixture's lifetime.
    /// </summary>
    public void Dispose()=>server.Kill();
}

public class Tests(Site site):IClassFixture<Site> {
    /// <summary>
    /// Climbs four folders up from the test output folder to the stubs folder, so it depends on the
    /// build output layout.
    /// </summary>
    internal static readonly string Stubs=Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"../../../../stubs"));
    /// <summary>
    /// Prefix of the message the site returns to the administrator, whose licence is inactive.
    /// </summary>
    private const string License="Votre accès est reconnu, mais la licence";
    /// <summary>
    /// Every call makes a fresh, uniquely named temporary folder, and nothing deletes it.
    /// </summary>
    private static string Folder(){var path=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(path);return path;}
    /// <summary>
    /// A backup of an older text and a newer binary document made by stubs/backup.php.
    /// </summary>
    private static (string copy,string vault,string older,string newer) Backup(bool named){
        var root=Folder();var older=Path.Combine(root,"ancien.txt");var newer=Path.Combine(root,"nouveau.bin");
        // The binary file holds 5000 bytes cycling through 0 to 255, so exports are checked on
        // non-text content.
        File.WriteAllText(older,"bonjour");File.WriteAllBytes(newer,Enumerable.Range(0,5000).Select(i=>(byte)i).ToArray());
        // The second file has the larger created value, so it is the newest, and named is passed
        // through unchanged to the script.
        var settings=JsonSerializer.Serialize(new{folder=root+"/copie",vault=root+"/coffre",password="secret",named,files=new object[]{
            new{path=older,form="Contact",field="CV",page="Accueil",created=1700000000},
            new{path=newer,form="Devis",field="Plan",page="Tarifs",created=1800000000}}});
        using var php=Process.Start(new ProcessStartInfo("php",Stubs+"/backup.php"){UseShellExecute=false,RedirectStandardInput=true})!;
        // Closing standard input ends the settings, and waiting ensures the backup exists before
        // its paths are returned; the exit code is not checked.
        php.StandardInput.Write(settings);php.StandardInput.Close();php.WaitForExit();
        return (root+"/copie",root+"/coffre",older,newer);
    }
    private static void Wait(Func<bool> done){
        // Checks the condition every 10 ms for up to 60 seconds, running queued window events in
        // between; on timeout it just returns and the next assertion fails.
        for(var watch=Stopwatch.StartNew();!done()&&watch.Elapsed.TotalSeconds<60;Thread.Sleep(10))Application.DoEvents();}

    [Fact]
    public void WindowListsBackupAndShowsSiteRefusals(){
        using var window=new MainWindow();window.Show();
        // A plain HTTP address is refused at once, so the status is read without waiting.
        window.Address.Text="http://localhost";window.Connect.PerformClick();
        Assert.Equal("Saisissez l’adresse HTTPS du site, sans identifiant dans l’URL.",window.Status.Text);
        window.Address.Text=site.Address;window.Account.Text="admin";window.SitePassword.Text="pw";window.Connect.PerformClick();
        Wait(()=>window.Status.Text!="");Assert.StartsWith(License,window.Status.Text);
        var (copy,vault,_,_)=Backup(true);
        window.Folder.Text=copy;window.Vault.Text=vault;window.VaultPassword.Text="secret";window.Open.PerformClick();
        // One grid row is expected for each of the two backed-up files.
        Wait(()=>window.Status.Text!="");Assert.Equal(2,window.Grid.Rows.Count);
    }
    [Fact]
    public async Task SelfTestChecksBackupAndRefusesWrongArguments(){
        var (copy,vault,_,_)=Backup(true);
        // Exit codes: 0 for a readable backup, 1 for a wrong password, 2 when arguments are
        // missing.
        Assert.Equal(0,await SelfTest.Run([copy,vault,"secret"]));
        Assert.Equal(1,await SelfTest.Run([copy,vault,"faux"]));
        Assert.Equal(2,await SelfTest.Run([copy]));
    }
    [Fact]
    public void DocumentRules(){
        // 1023 bytes stay in bytes, while 1536 shows as 1.5 Ko, formatted with the current
        // culture.
        Assert.Equal("1023 o",new Document("","","","","",1023,0,0,"").Weight);
        Assert.Equal($"{1.5:N1} Ko",new Document("","","","","",1536,0,0,"").Weight);
        // The ready status becomes a label, while unknown statuses pass through unchanged.
        Assert.Equal("Prêt, non envoyé",new Document("","","","","",0,0,0,"ready").Status);
        Assert.Equal("archived",new Document("","","","","",0,0,0,"archived").Status);
        Assert.Equal("—",new Document("","","","","",0,long.MaxValue,0,"").Date);
        // An id containing a path step is rejected while parsing.
        Assert.Throws<IOException>(()=>Document.Parse(JsonDocument.Parse("{\"id\":\"../x\"}").RootElement));
        var id=new string('a',32);
        // Top-level form_name and page_name override the context values; the field always comes
        // from context.
        var named=Document.Parse(JsonDocument.Parse($"{{\"id\":\"{id}\",\"form_name\":\"F\",\"page_name\":\"P\",\"context\":{{\"form\":\"x\",\"field\":\"C\",\"page\":\"y\"}}}}").RootElement);
        Assert.Equal(("F","C","P"),(named.Form,named.Field,named.Page));
        var context=Document.Parse(JsonDocument.Parse($"{{\"id\":\"{id}\",\"context\":{{\"form\":\"x\",\"field\":\"C\",\"page\":\"y\"}}}}").RootElement);
        Assert.Equal(("x","C","y"),(context.Form,context.Field,context.Page));
    }
    [Fact]
    public async Task BackupListsNewestFirstAndExportsFromBothVaults(){
        foreach(var named in new[]{true,false}){
            var (copy,vault,older,newer)=Backup(named);var output=Folder();
            using var backup=new BackupDocuments(copy,vault,"secret");var files=await backup.List();
            // The newer file is listed first, so files[1] is the older text document.
            Assert.Equal(["nouveau.bin","ancien.txt"],files.Select(x=>x.Name));
            Assert.Equal(("Contact","CV","Accueil"),(files[1].Form,files[1].Field,files[1].Page));
            await backup.Export(files[0],output+"/1");await backup.Export(files[1],output+"/2");
            Assert.Equal(File.ReadAllBytes(newer),File.ReadAllBytes(output+"/1"));
            Assert.Equal(File.ReadAllBytes(older),File.ReadAllBytes(output+"/2"));
        }
    }
    [Fact]
    public async Task BackupRefusals(){
        var (copy,vault,_,_)=Backup(true);var output=Folder();
        // Listing succeeds with a wrong password; only exporting fails.
        using(var wrong=new BackupDocuments(copy,vault,"faux")){var file=(await wrong.List())[0];
            Assert.Equal("Mot de passe incorrect ou coffre endommagé.",(await Assert.ThrowsAsync<IOException>(()=>wrong.Export(file,output+"/1"))).Message);}
        var id=new string('a',32);var folder=Folder();var backup=new BackupDocuments(folder,vault,"secret");
        File.WriteAllText(folder+"/index.json","{\"version\":2,\"files\":{}}");
        Assert.Equal("Sauvegarde incompatible.",(await Assert.ThrowsAsync<IOException>(backup.List)).Message);
        // The index parses and lists, but the dotted path is refused when exporting.
        File.WriteAllText(folder+"/index.json",$"{{\"version\":1,\"files\":{{\"{id}\":{{\"id\":\"{id}\",\"path\":\"a/b/c/d/../{id}.mfenc\"}}}}}}");
        var entry=(await backup.List())[0];
        Assert.Equal("Chemin invalide.",(await Assert.ThrowsAsync<IOException>(()=>backup.Export(entry,output+"/2"))).Message);
        // SetLength pads the index to one byte past 16 MiB, which listing refuses.
        using(var index=File.OpenWrite(folder+"/index.json"))index.SetLength(16*1024*1024+1);
        Assert.Equal("Index de sauvegarde trop volumineux.",(await Assert.ThrowsAsync<IOException>(backup.List)).Message);
        // A copy folder reached through a symbolic link is refused; creating it needs the Unix ln
        // command.
        Process.Start("ln",$"-s {copy} {folder}/lien")!.WaitForExit();
        await Assert.ThrowsAsync<IOException>(new BackupDocuments(folder+"/lien",vault,"secret").List);
    }
    [Fact]
    public async Task SiteRefusals(){
        async Task<string> List(string address,string user,string password){
            using var source=new SiteDocuments(address,user,password);return (await Assert.ThrowsAsync<IOException>(source.List)).Message;}
        Assert.StartsWith("Connexion refusée",await List(site.Address,"admin","faux"));
        Assert.StartsWith("Votre compte ne dispose pas",await List(site.Address,"editeur","pw"));
        // An unknown path under the site yields the plugin update message.
        Assert.StartsWith("Mettez à jour le plugin",await List(site.Address+"/autre","admin","pw"));
        using var admin=new SiteDocuments(site.Address,"admin","pw");
        Assert.StartsWith(License,(await Assert.ThrowsAsync<IOException>(admin.List)).Message);
        // A failed listing still records the licence state the site reported.
        Assert.Equal("inactive",admin.License);
        var file=new Document(new string('a',32),"a","","","",1,0,0,"");var destination=Folder()+"/a";
        Assert.StartsWith(License,(await Assert.ThrowsAsync<IOException>(()=>admin.Export(file,destination))).Message);
        // The traversal id gets its own message rather than the licence one, so ids are checked
        // before the site is asked.
        Assert.Equal("Identifiant invalide.",(await Assert.ThrowsAsync<IOException>(()=>admin.Export(file with{Id="../status"},destination))).Message);
    }
}
