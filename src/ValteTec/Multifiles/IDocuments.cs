/*
 * Contract shared by the backup and site sources: list, export, dispose.
 */
namespace ValteTec.Multifiles;

public interface IDocuments:IDisposable {
    Task<List<Document>> List();
    Task Export(Document file,string destination);
}
