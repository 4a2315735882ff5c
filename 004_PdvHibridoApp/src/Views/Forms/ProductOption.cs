using PdvHibrido.Core.Entities;

namespace PdvHibrido.App.Views.Forms;

/// <summary>Produto numa caixa de escolha dos formulários: código interno e descrição.</summary>
internal sealed class ProductOption(Product p)
{
    public Product Product => p;
    public string Label => $"{p.InternalCode} - {p.Description}";
}
