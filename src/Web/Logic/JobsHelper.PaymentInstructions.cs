/*
 * Builds a catalog of stored payment-instruction documents: each document row is left-joined to
 * its payment instruction, flattened into bank, account and file-name fields, read without change
 * tracking, and then passed with the "PaymentInstructions" subfolder name to CreateCatalogAsync.
 */
using Fast.Database.Models;
using Fast.Shared;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Fast.Web.Logic
{
    public partial class JobsHelper
    {
        /// <summary>
        /// The context created here lives until the method ends, so it is disposed only after the
        /// awaited catalog call finishes.
        /// </summary>
        public async Task CatalogPaymentInstruction()
        {
            using MyDbContext context = ProgramShared.CreateContext();

            string subFolderName = "PaymentInstructions";

            // Each document yields one row even when no instruction matches its
            // PaymentInstructionId; a missing bank state becomes an empty string rather than null.
            var records = context.PaymentInstructionDocs
                .GroupJoin(context.PaymentInstructions,
                    pid => pid.PaymentInstructionId,
                    pi => pi.Id,
                    (pid, j1) => new { pid, j1 })
                // left join
                .SelectMany(h => h.j1.DefaultIfEmpty(),
                    (h, pi) => new
                    {
                        Counterparty = pi.Counterparty.Name,
                        AccountHolder = pi.AccountHolder,
                        EffectiveDate = pi.EffectiveDate,
                        BankName = pi.BankName,
                        BankCity = pi.BankCity,
                        BankState = pi.BankState == null ? "" : pi.BankState.Name,
                        BankWireNum = pi.BankWireNum,
                        BankAchNum = pi.BankAchNum,
                        AccountNum = pi.AccountNum,
                        SwiftCode = pi.SwiftCode,
                        FurtherCreditTo = pi.FurtherCreditTo,
                        FurtherCreditAccountNum = pi.FurtherCreditAccountNum,
                        FileNameOriginal = h.pid.FileNameOriginal,
                        FileNameOnDisk = h.pid.FileNameOnDisk
                    })
                     .AsNoTracking()
                     .ToList();

            // The rows were already loaded by ToList, so the query runs once, before this call.
            await CreateCatalogAsync(subFolderName, records);
        }
    }



}
