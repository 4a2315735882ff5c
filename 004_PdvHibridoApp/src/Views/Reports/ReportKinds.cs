namespace PdvHibrido.App.Views.Reports;

/// <summary>Aba de relatórios em que o relatório aparece.</summary>
public enum ReportGroup
{
    Sales,
    Finance,
    Purchasing
}

/// <summary>Filtros extras que um relatório mostra, além do período.</summary>
[Flags]
public enum ReportFilterKind
{
    None = 0,
    Category = 1,
    Payment = 2,
    AccountStatus = 4,
    StockStatus = 8
}

/// <summary>Painel da tela de relatórios que sabe recarregar os próprios dados.</summary>
public interface IReportPanel
{
    Task RefreshAsync();
}
