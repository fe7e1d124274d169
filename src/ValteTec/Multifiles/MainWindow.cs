namespace ValteTec.Multifiles;

/// <summary>
/// The site row and the backup row each open a source whose documents fill the grid; errors show
/// in the status line and the window stays usable.
/// </summary>
internal sealed class MainWindow:Form {
    internal readonly TextBox Address=new(){Width=240},Account=new(),SitePassword=new(){UseSystemPasswordChar=true},
        Folder=new(){Width=240},Vault=new(){Width=240},VaultPassword=new(){UseSystemPasswordChar=true};
    internal readonly Button Connect=new(){Text="Se connecter",AutoSize=true},
        Open=new(){Text="Ouvrir la sauvegarde",AutoSize=true},Export=new(){Text="Exporter…",AutoSize=true};
    internal readonly DataGridView Grid=new(){Dock=DockStyle.Fill,ReadOnly=true,MultiSelect=false,
        SelectionMode=DataGridViewSelectionMode.FullRowSelect,AllowUserToAddRows=false,AutoGenerateColumns=false};
    internal readonly Label Status=new(){Dock=DockStyle.Bottom,Height=24,UseMnemonic=false};
    private IDocuments? source;
    public MainWindow(){
        Text="Documents";Width=1000;Height=600;
        foreach(var (title,property) in new[]{("Nom","Name"),("Formulaire","Form"),("Champ","Field"),("Page","Page"),
            ("Taille","Weight"),("Reçu le","Date"),("Expire le","Deadline"),("État","Status")})
            Grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=title,DataPropertyName=property});
        // The grid is added first so that the docked rows take their place before it fills the rest.
        Controls.AddRange([Grid,Row(Export),Row(Label("Sauvegarde"),Folder,Label("Coffre"),Vault,Label("Mot de passe"),VaultPassword,Open),
            Row(Label("Site"),Address,Label("Compte"),Account,Label("Mot de passe"),SitePassword,Connect),Status]);
        Connect.Click+=async(_,_)=>await List(()=>new SiteDocuments(Address.Text,Account.Text,SitePassword.Text));
        Open.Click+=async(_,_)=>await List(()=>new BackupDocuments(Folder.Text,Vault.Text,VaultPassword.Text));
        Export.Click+=async(_,_)=>await ExportSelected();
        FormClosed+=(_,_)=>source?.Dispose();
    }
    private static Label Label(string text)=>new(){Text=text,AutoSize=true,Margin=new(3,7,0,0)};
    private static FlowLayoutPanel Row(params Control[] controls){
        var row=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true};row.Controls.AddRange(controls);return row;}
    /// <summary>
    /// Disposes the source open before, then lists the new one.
    /// </summary>
    private async Task List(Func<IDocuments> open){
        source?.Dispose();source=null;Grid.DataSource=null;Status.Text="";
        try{source=open();var files=await source.List();Grid.DataSource=files;
            Status.Text=files.Count+" document(s)"+(source is SiteDocuments site?" — licence : "+site.License:"");}
        catch(Exception e){Status.Text=e.Message;}
    }
    private async Task ExportSelected(){
        if(source==null||Grid.CurrentRow?.DataBoundItem is not Document file)return;
        using var dialog=new SaveFileDialog{FileName=file.Name};
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        try{await source.Export(file,dialog.FileName);Status.Text="Exporté vers "+dialog.FileName;}
        catch(Exception e){Status.Text=e.Message;}
    }
}
