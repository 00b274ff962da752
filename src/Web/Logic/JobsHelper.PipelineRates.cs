/*
 * Builds two flat lists of pipeline document rows and hands each one to CreateCatalogAsync under a
 * fixed catalog name. Each list is a left join from stored document files to the rate or discount
 * record they point at. Both methods open their own context and run the whole query with ToList
 * before the await. The context is disposed when the method returns.
 */
using Fast.Database.Models;
using Fast.Shared;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace Fast.Web.Logic
{
    public partial class JobsHelper
    {
        /// <summary>
        /// Every rate document yields one row. A document whose tariff id matches no tariff still
        /// appears, and the database join leaves its tariff-derived columns null.
        /// </summary>
        public async Task UpdatePipelineRates()
        {
            using MyDbContext db = ProgramShared.CreateContext(false);
            // The DateOnly? cast lets EffectiveDate carry null for those unmatched documents.
            await CreateCatalogAsync("PipelineRates",
                db.PipeRateDocs.GroupJoin(db.PipelineTariffs, prd => prd.PipelineTariffId, pt => pt.Id, (prd, j1) => new
                {
                    prd,
                    j1
                })
                .SelectMany(h => h.j1.DefaultIfEmpty(), (h, pt) => new
                {
                    RateSchedule = pt.RateSchedule.Name,
                    Pipeline = pt.RateSchedule.Pipeline.Name,
                    ContractType = pt.RateSchedule.ContractTypeNavigation.Name,
                    RateType = pt.TariffType.Name,
                    EffectiveDate = (DateOnly?)pt.EffectiveDate,
                    Rate = pt.TariffRate,
                    ApplicationRule = pt.ApplicationRule.Name,
                    FileNameOriginal = h.prd.FileNameOriginal,
                    FileNameOnDisk = h.prd.FileNameOnDisk
                })
                .AsNoTracking()
                .ToList()
            );
        }

        /// <summary>
        /// This has the same shape as the rates query, but it joins discount documents to
        /// discounted rates and adds EndDate.
        /// </summary>
        public async Task UpdatePipelineDiscounts()
        {
            using MyDbContext db = ProgramShared.CreateContext(false);
            // EffectiveDate and EndDate are cast to DateOnly? so that a document with no matching
            // discounted rate can carry nulls there.
            await CreateCatalogAsync("PipelineDiscounts",
                db.PipeDiscountDocs.GroupJoin(db.PipelineRateDiscounteds, pdd => pdd.PipelineRateDiscountedId, prd => prd.Id, (pdd, j1) => new
                {
                    pdd,
                    j1
                })
                .SelectMany(h => h.j1.DefaultIfEmpty(), (h, prd) => new
                {
                    RateSchedule = prd.RateSchedule.Name,
                    Pipeline = prd.RateSchedule.Pipeline.Name,
                    ContractType = prd.RateSchedule.ContractTypeNavigation.Name,
                    RateType = prd.TariffType.Name,
                    EffectiveDate = (DateOnly?)prd.EffectiveDate,
                    EndDate = (DateOnly?)prd.EndDate,
                    prd.Rate,
                    FileNameOriginal = h.pdd.FileNameOriginal,
                    FileNameOnDisk = h.pdd.FileNameOnDisk
                })
                .AsNoTracking()
                .ToList()
            );
        }
    }
}
