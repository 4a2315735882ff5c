/*
 * Builds a printable WPF FlowDocument for a recipe's cost sheet, laid out as a heading, a product
 * and cost panel, an ingredient table, totals, a preparation area and a footer note. Build derives
 * the usable width once from the page size minus the left and right padding. That width is shared
 * by the side-by-side panel, the table columns and the totals block. Recipe and unit costs come
 * from ProductionMath. Each row's cost is recomputed from the ingredient's current cost price, and
 * PrintBlocks supplies the shared styling and layout blocks.
 */
using System.Windows;
using System.Windows.Documents;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Production;

namespace PdvHibrido.App.Printing;

/// <summary>Documento <c>FlowDocument</c> da ficha técnica de uma receita.</summary>
public static class RecipeDocument
{
    /// <summary>
    /// Build reuses this title as the document heading.
    /// </summary>
    public static string Title(Recipe recipe) => "Ficha técnica — " + recipe.Name;

    public static FlowDocument Build(Recipe recipe, Size page, Thickness padding)
    {
        var doc = PrintBlocks.NewDocument(page, padding);
        var width = page.Width - padding.Left - padding.Right;

        var product = recipe.FinishedProduct;
        // Without a finished product the unit falls back to "UN", and the per-unit cost label
        // shows it lower-cased.
        var unit = product?.UnitType.ToString() ?? "UN";
        var recipeCost = ProductionMath.RecipeCost(recipe);
        var unitCost = ProductionMath.UnitCost(recipe);
        // A missing product gives a price of 0, which the panel prints as a dash, as it does for a
        // null margin.
        var price = product?.SalePrice ?? 0m;
        var margin = ProductionMath.MarginPercent(price, unitCost);

        // The heading gets the "INATIVA" tag only when the recipe is inactive.
        doc.Blocks.Add(PrintBlocks.Heading(RecipeDocument.Title(recipe), recipe.Active ? null : "INATIVA"));

        // Produto acabado + parâmetros de custo, lado a lado.
        var left = new Section();
        left.Blocks.Add(new Paragraph(new Run("PRODUTO ACABADO"))
        {
            FontSize = 9, Foreground = PrintBlocks.Muted, Margin = new Thickness(0, 0, 0, 2)
        });
        left.Blocks.Add(new Paragraph(new Run(product?.Description ?? "não encontrado"))
        {
            FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0)
        });
        if (product is not null)
        {
            left.Blocks.Add(new Paragraph(new Run($"Código {product.InternalCode}" +
                                                  (string.IsNullOrWhiteSpace(product.Barcode) ? string.Empty : $"  ·  EAN {product.Barcode}")))
            {
                Foreground = PrintBlocks.Muted,
                Margin = new Thickness(0, 1, 0, 0)
            });
        }

        doc.Blocks.Add(PrintBlocks.SideBySide(width, left, PrintBlocks.InfoBlock(
            ("Rendimento", $"{PrintBlocks.Qty(recipe.YieldQuantity)} {unit} por receita"),
            ("Custo da receita", PrintBlocks.Money(recipeCost)),
            ($"Custo por {unit.ToLowerInvariant()}", PrintBlocks.Money(unitCost)),
            ("Preço de venda", price > 0 ? PrintBlocks.Money(price) : "—"),
            ("Margem bruta", margin.HasValue ? $"{margin.Value:0.0}%" : "—"))));

        // Insumos com participação percentual no custo da receita.
        var headers = new[] { "✓", "Insumo", "Código", "Quantidade", "Custo unit.", "Custo", "% do custo" };
        // The fixed columns plus 4 units of slack take 415, and the ingredient name column gets
        // the rest; for example, a width of 700 leaves it 285.
        var widths = new[] { 26d, width - 26 - 60 - 85 - 80 - 80 - 80 - 4, 60, 85, 80, 80, 80 };

        // Each row is paired with its numeric cost only so the table can be sorted most expensive
        // first, after which the cost is dropped.
        var rows = recipe.Items
            .Select(i =>
            {
                var ing = i.IngredientProduct;
                // The line cost is quantity times current cost price, rounded to cents, so 0.5 ×
                // 12.345 gives 6.17. An ingredient that is not found counts as costing 0 and is
                // labelled by its id.
                var cost = decimal.Round(i.Quantity * (ing?.CostPrice ?? 0m), 2);
                return (cost, new[]
                {
                    "☐",
                    ing?.Description ?? $"Produto #{i.IngredientProductId}",
                    ing?.InternalCode ?? string.Empty,
                    $"{PrintBlocks.Qty(i.Quantity)} {ing?.UnitType}",
                    PrintBlocks.Money(ing?.CostPrice ?? 0m),
                    PrintBlocks.Money(cost),
                    recipeCost > 0 ? $"{cost / recipeCost * 100m:0.0}%" : "—",
                });
            })
            .OrderByDescending(r => r.cost)
            .Select(r => r.Item2)
            .ToList();

        doc.Blocks.Add(new Paragraph(new Run("Insumos (1 receita)"))
        {
            FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4)
        });
        doc.Blocks.Add(PrintBlocks.ItemsTable(headers, widths, rows, rightFrom: 3));

        doc.Blocks.Add(PrintBlocks.Totals(width,
            totals: [($"Custo total da receita", PrintBlocks.Money(recipeCost), true)]));

        // Modo de preparo: espaço para anotar à mão (e, se houver, o texto da receita).
        doc.Blocks.Add(new Paragraph(new Run("Modo de preparo / observações"))
        {
            FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4)
        });
        // With no notes, six ruled blank paragraphs are printed for handwriting. Each holds a
        // single space so it has a text line for its bottom border to underline.
        if (string.IsNullOrWhiteSpace(recipe.Notes))
        {
            // Linhas em branco para escrever.
            for (var i = 0; i < 6; i++)
            {
                doc.Blocks.Add(new Paragraph(new Run(" "))
                {
                    BorderBrush = PrintBlocks.Line,
                    BorderThickness = new Thickness(0, 0, 0, 0.75),
                    Margin = new Thickness(0, 0, 0, 10)
                });
            }
        }
        else
        {
            // Notes are printed as one paragraph with a fixed line height.
            doc.Blocks.Add(new Paragraph(new Run(recipe.Notes)) { LineHeight = 15 });
        }

        // The footer reminds readers that costs follow the current ingredient registry, not the
        // values at the time the recipe was made.
        doc.Blocks.Add(new Paragraph(new Run(
            "Custos pelo cadastro atual dos insumos. Atualize as entradas de mercadoria para manter a ficha correta."))
        {
            Foreground = PrintBlocks.Muted, FontSize = 9, Margin = new Thickness(0, 18, 0, 0)
        });

        return doc;
    }
}
