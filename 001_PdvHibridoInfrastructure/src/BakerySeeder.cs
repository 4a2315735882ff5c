/*
 * Inserts the bakery's default stock adjustment reasons and one default tax profile, using a
 * DbContext supplied by the caller. Each table is checked separately and filled only when it has
 * no rows, so running this on every start never adds them twice. A single save at the end commits
 * whatever was queued.
 */
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace PdvHibrido.Infrastructure;

/// <summary>
/// Dados base proprios de padaria, idempotentes, rodados no boot apos o seed comum.
///  - motivos de ajuste de estoque (perda, vencidos, consumo interno, devolucoes)
///  - perfil fiscal padrao (CSOSN 102 / PIS e COFINS 49, sem ST)
/// </summary>
public static class BakerySeeder
{
    public static async Task SeedAsync(PdvDbContext db, CancellationToken ct = default)
    {
        // The check covers the whole table: if any stock reason exists, none of these six is
        // added, even if some of their codes are missing.
        if (!await db.StockReasons.AnyAsync(ct))
        {
            db.StockReasons.AddRange(
                new StockReason { Code = "LOSS", Name = "Perda / quebra", Kind = StockReasonKind.Loss, Active = true },
                new StockReason { Code = "EXPIRED", Name = "Vencido / estragado", Kind = StockReasonKind.Loss, Active = true },
                new StockReason { Code = "INTERNAL", Name = "Consumo interno", Kind = StockReasonKind.InternalUse, Active = true },
                new StockReason { Code = "RET_WRONG", Name = "Erro de caixa", Kind = StockReasonKind.Return, Active = true },
                new StockReason { Code = "RET_EXCHANGE", Name = "Troca", Kind = StockReasonKind.Return, Active = true },
                new StockReason { Code = "RET_BAD", Name = "Produto estragado (cliente)", Kind = StockReasonKind.Return, Active = true });
        }

        if (!await db.TaxProfiles.AnyAsync(ct))
        {
            // One timestamp is captured so CreatedAt and UpdatedAt start out equal.
            var now = DateTimeOffset.Now;
            db.TaxProfiles.Add(new TaxProfile
            {
                Code = "SN102",
                Name = "Simples CSOSN 102 (padrao padaria)",
                FiscalOrigin = FiscalOrigin.Nacional,
                CfopConsumer = "5102",
                CfopTaxpayer = "5102",
                IcmsCsosn = "102",
                PisCst = "49",
                CofinsCst = "49",
                Active = true,
                CreatedAt = now,
                UpdatedAt = now
            });
        }

        // Runs even when both tables already had rows; with nothing queued it writes nothing.
        await db.SaveChangesAsync(ct);
    }
}
