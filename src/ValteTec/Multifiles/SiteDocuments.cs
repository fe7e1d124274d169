/*
 * Reads documents from a site's REST API. Every request goes through Get, which turns a failed
 * response into an IOException with a readable message. List first reads the license from
 * "status", then reads the files page by page. Export streams one file to a temporary name and
 * moves it into place only after its size matches.
 */
namespace ValteTec.Multifiles;

public sealed class SiteDocuments:IDocuments {
    private readonly HttpClient client;
    public string License {get;private set;}="";
    public SiteDocuments(string url,string user,string password){
        // A trailing slash is added so that a site installed under a subpath keeps that path when
        // the relative API path is resolved. Only https is accepted, with no user info, query or
        // fragment.
        if(!Uri.TryCreate(url.TrimEnd('/')+"/",UriKind.Absolute,out var origin)||
            origin.Scheme!="https"||origin.UserInfo!=""||origin.Query!=""||origin.Fragment!="")
            throw new ArgumentException("Saisissez l’adresse HTTPS du site, sans identifiant dans l’URL.");
        // With redirects off, a 3xx reply is not a success and ends in the generic HTTP message.
        client=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false})
            {BaseAddress=new Uri(origin,"wp-json/renrodor-multifiles-desktop/v1/"),
             Timeout=TimeSpan.FromMinutes(5)};
        // The header carries base64 of "user:password", with the user name trimmed.
        client.DefaultRequestHeaders.Add("X-RENRODOR-Credentials",Convert.ToBase64String(
            Encoding.UTF8.GetBytes(user.Trim()+":"+password)));
    }
    private async Task<HttpResponseMessage> Get(string path){
        // Reading only the headers lets Export stream the body. The caller disposes the response.
        var response=await client.GetAsync(path,HttpCompletionOption.ResponseHeadersRead);
        if(!response.IsSuccessStatusCode){var status=response.StatusCode;var code="";try{
            // The body is parsed only if it is under 8192 characters. If parsing fails, the code
            // stays empty, and the status-based message is used.
            var body=await response.Content.ReadAsStringAsync();if(body.Length<8192){
                using var error=JsonDocument.Parse(body);code=Document.Text(error.RootElement,"code");}
        }catch{}response.Dispose();
        // Known error codes take priority over the HTTP status.
        if(code=="tdmf_license")throw new IOException("Votre accès est reconnu, mais la licence Multifiles est inactive ou expirée. Dans WordPress : Extensions → RENRODOR Drag & Drop Multifiles — Licence.");
        if(code=="tdmf_permission")throw new IOException("Votre compte ne dispose pas des droits administrateur Multifiles nécessaires.");
        throw new IOException(status switch{
            System.Net.HttpStatusCode.Unauthorized=>"Connexion refusée : vérifiez le compte et son mot de passe Multifiles (Outils → RENRODOR Multifiles).",
            System.Net.HttpStatusCode.Forbidden=>"Accès refusé : compte administrateur et licence Multifiles active nécessaires.",
            (System.Net.HttpStatusCode)429=>"Trop de tentatives : réessayez dans 15 minutes.",
            System.Net.HttpStatusCode.NotFound=>"Mettez à jour le plugin Multifiles du site pour connecter cette application.",
            _=>"Le site a refusé la demande (HTTP "+((int)status)+")."});}
        return response;
    }
    public async Task<List<Document>> List(){
        using(var status=await Get("status")){
            using var json=JsonDocument.Parse(await status.Content.ReadAsStringAsync());
            License=Document.Text(json.RootElement,"license");}
        var files=new List<Document>();
        // Stops once the collected count reaches "total". A missing total counts as 0, so the loop
        // returns after page 1. If 334 pages are not enough, it throws.
        for(int page=1;page<=334;page++){using var response=await Get("files?page="+page);
            using var result=JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            files.AddRange(result.RootElement.GetProperty("files").EnumerateArray()
                .Select(Document.Parse));if(files.Count>=Document.Number(result.RootElement,"total"))
                return files;}
        throw new IOException("Liste trop volumineuse. Utilisez le gestionnaire WordPress.");
    }
    public async Task Export(Document file,string destination){
        if(!Regex.IsMatch(file.Id,"\\A[a-f0-9]{32}\\z"))throw new IOException("Identifiant invalide.");
        BackupDocuments.RejectLinks(destination);
        using var response=await Get("files/"+file.Id+"/download");
        // The random suffix and CreateNew never overwrite an existing file. The finally block
        // deletes the partial file after any failure.
        var temporary=destination+"."+Guid.NewGuid().ToString("N")+".partial";
        try{using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
        using(var input=await response.Content.ReadAsStreamAsync()){
            var buffer=new byte[65536];long total=0;int read;
            // The cap is 104,857,600 bytes, which is 100 MiB.
            while((read=await input.ReadAsync(buffer))>0){total+=read;if(total>104857600)
                throw new IOException("Document supérieur à 100 Mio.");
                await output.WriteAsync(buffer.AsMemory(0,read));}
            // The byte count must equal the listed Size, or the download is treated as stale or
            // cut short.
            if(total!=file.Size)throw new IOException("Téléchargement incomplet ; actualisez la liste.");}
        // File.Move without overwrite throws if the destination already exists.
        File.Move(temporary,destination);}finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    public void Dispose()=>client.Dispose();
}
