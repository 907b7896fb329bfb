namespace VerbaPadService.pt.jalridor.wsactualizacoes {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.34209")]
    public delegate void ListaAplicacoesCompletedEventHandler(object sender, ListaAplicacoesCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.34209")]
    public delegate void GetDVersionsCompletedEventHandler(object sender, GetDVersionsCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.34209")]
    public delegate void VerAplicCompletedEventHandler(object sender, VerAplicCompletedEventArgs e);
}
