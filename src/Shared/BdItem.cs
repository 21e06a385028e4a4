namespace MilaLia.Core.Shared
{
    /// <summary>
    /// The databases SQL keeps a connection string for: master, and one item per marker table.
    /// </summary>
    public enum BdItem
    {
        master,
        Ident,
        Regular,
        Profissional,
        Imagens,
        MISI,
        Utilizadores,
        ASE,
        Pessoal,
        Contabilidade,
        Recorrente,
        EFA,
        FormModular,
        FSE,
        CIBE,
        Correio
    }
}
