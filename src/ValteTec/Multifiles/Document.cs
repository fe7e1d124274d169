/*
 * Immutable record for one document, built from a JSON entry. The date, size and status text are
 * computed each time they are read.
 */
namespace ValteTec.Multifiles;

public sealed record Document(
    string Id, string Name, string Form, string Field, string Page,
    long Size, long Created, long Expires, string State) {
    public string Date=>FormatDate(Created);
    public string Deadline=>FormatDate(Expires);
    /// <summary>
    /// For example, 1536 bytes shows "1.5 Ko" or "1,5 Ko" depending on the current culture, and
    /// anything under 1024 shows as bytes.
    /// </summary>
    public string Weight=>Size>=1024 ? $"{Size/1024d:N1} Ko" : $"{Size} o";
    public string Status=>State switch {
        "retained"=>"Conservé","ready"=>"Prêt, non envoyé","removed"=>"Retiré",
        "failed"=>"Échec",_=>State
    };
    /// <summary>
    /// Unix seconds out of range throw and show a dash.
    /// </summary>
    private static string FormatDate(long value){try{
        return DateTimeOffset.FromUnixTimeSeconds(value).LocalDateTime.ToString("dd/MM/yyyy HH:mm");
    }catch{return "—";}}
    public static Document Parse(JsonElement element){
        if(!Regex.IsMatch(Text(element,"id"),"\\A[a-f0-9]{32}\\z"))
            throw new IOException("Identifiant de document invalide dans la sauvegarde.");
        // When there is no context, a default element is used, and Text treats it as absent. Form
        // and page then fall back to empty.
        var context=element.TryGetProperty("context",out var value)?value:default;
        return new(Text(element,"id"),Text(element,"name"),
            Text(element,"form_name",Text(context,"form")),Text(context,"field"),
            Text(element,"page_name",Text(context,"page")),Number(element,"size"),
            Number(element,"created"),Number(element,"expires"),Text(element,"state"));
    }
    /// <summary>
    /// Any element that is not an object, including the default one, gives the fallback.
    /// </summary>
    public static string Text(JsonElement e,string key,string fallback=""){
        return e.ValueKind==JsonValueKind.Object && e.TryGetProperty(key,out var value)
            ? value.ToString() : fallback;
    }
    public static long Number(JsonElement e,string key){
        // A missing or non-numeric value becomes 0.
        return long.TryParse(Text(e,key),out var value)?value:0;
    }
}
