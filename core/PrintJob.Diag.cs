namespace BatchPrintCN.Core;

public partial class PrintJob
{
    /// <summary>打印过程中填的版面体检结果；还没体检为 null。</summary>
    public PrintDiagnostics Diag { get; set; }
}
