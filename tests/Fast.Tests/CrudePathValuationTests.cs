using Fast.Logic;
using Fast.Logic.Valuation;
using Fast.Models.Enums;
using Microsoft.EntityFrameworkCore;

namespace Fast.Tests;

/// <summary>
/// Crude path valuation for June 2025 (as of 07-10), in USD/bbl. Pipeline CPL, zones 1 (meter M1,
/// point P1; M9) and 2 (M2/P2, M3/P3); contract K1 moves Z1→Z2 at 0.50 and Z2→Z2 at 0.10.
/// CRO1 buys at 70.00 - 0.50 on contract C-1 (pipe loss 0.2% after a 1.00 differential at P1; a
/// July term does not count yet; quality bank at M1 0.10 + 0.05 + 0.01). CRO2 buys at 69.00 + 0.20.
/// CRO3 sells at index 32 = [30•CMTD] + (([30•PMTD] - [30•2MTD]) * 0.5) + [31•AGTD] + 0.25 on
/// contract C-2 (pipe loss 1% with the 2.00 differential taken first, at P2):
/// CMTD avg(65, 66, 67) = 66.00; PMTD avg(60, 62) = 61.00 and 2MTD avg(59, 60) = 59.50, roll 0.75;
/// Argus (Apr 28 to May 26) avg(1.20, 1.40) = 1.30; 68.05 in all.
/// Path A: CRO1 → CRO3 on Jun 2 and 3, 1000 bbl a day (actuals 1990 / 1985). Path B: CRO2 → TRN1
/// (M1→M3) → CRO3 (M3→M2), 500 bbl a day (receipt actual 995).
/// </summary>
[Collection("Database")]
public class CrudePathValuationTests
{
    private readonly DatabaseFixture fixture;

    public CrudePathValuationTests(DatabaseFixture fixture)
    {
        this.fixture = fixture;
        fixture.Reset();
        using var db = fixture.Db();
        db.Database.ExecuteSqlRaw(Seed);
    }

    private const string Seed = """
        insert into currency_type (id, symbol) values (1, 'USD');
        insert into unit_of_measure (id, symbol) values (1, 'BBL');
        insert into unit_price_combination (id, currency_type_id, unit_of_measure_id) values (1, 1, 1);
        insert into product_category (id, name) values (2, 'Crude Oil');
        insert into product (id, name, category_id, unit_price_id) values (3, 'Crude Oil', 2, 1);
        insert into product_expiration (id, product_id, contract_month, benchmark_id, expiration_date) values
            (1, 3, '2025-05-01', 1, '2025-04-22'), (2, 3, '2025-06-01', 1, '2025-05-20'), (3, 3, '2025-07-01', 1, '2025-06-20');
        insert into market_index (id, name, index_type_id, hybrid_index_definition, is_future_default, product_id, unit_price_id) values
            (30, 'WTI', 1, null, false, 3, 1), (31, 'Argus Diff', 1, null, false, 3, 1),
            (32, 'WTI CMA Roll Argus', 2, '[30•CMTD] + (([30•PMTD] - [30•2MTD]) * 0.5) + [31•AGTD]', false, 3, 1);
        insert into market_price (index_id, market_type_id, price_date, contract_month, price, data_inputer_id, data_input_time)
        select i, 1, p::date, c::date, x, 48, now() from (values
            (30, '2025-05-01', '2025-06-01', 60.00), (30, '2025-05-02', '2025-06-01', 62.00), (30, '2025-05-01', '2025-07-01', 59.00),
            (30, '2025-05-02', '2025-07-01', 60.00), (30, '2025-06-02', '2025-07-01', 65.00), (30, '2025-06-03', '2025-07-01', 66.00),
            (30, '2025-06-23', '2025-08-01', 67.00), (31, '2025-04-28', '2025-06-01', 1.20), (31, '2025-05-15', '2025-06-01', 1.40)
        ) v(i, p, c, x);
        insert into volume_type (id, name) values (1, 'As Entered');
        insert into counterparty (id, name, short_name) values (1, 'Our Crude Co', 'OUR'), (2, 'Producer Inc', 'PROD'), (3, 'Refiner LLC', 'REF');
        insert into pipeline (id, name, pipe_short) values (1, 'Crude Pipeline', 'CPL');
        insert into zone (id, name, pipeline_id) values (1, 'Z1', 1), (2, 'Z2', 1);
        insert into meter (id, name, short_name) values (1, 'Meter 1', 'M1'), (2, 'Meter 2', 'M2'), (3, 'Meter 3', 'M3'), (9, 'Meter 9', 'M9');
        insert into point (id, code, common_code, is_active) values (1, 'P1', 'CUSH', true), (2, 'P2', 'HOU', true), (3, 'P3', 'MID', true);
        insert into meter_product (id, meter_id, product_id, effective_date, source_zone_id) values
            (1, 1, 3, '2025-01-01', 1), (2, 2, 3, '2025-01-01', 2), (3, 3, 3, '2025-01-01', 2), (4, 9, 3, '2025-01-01', 1);
        insert into rate_schedule (id, name, pipeline_id) values (1, 'FT', 1);
        insert into tariff_type (id, name) values (1, 'Commodity');
        insert into pipeline_contract (id, name, product_id, rate_schedule_id, start_date, is_capacity_release) values (1, 'K1', 3, 1, '2025-01-01', false);
        insert into pipeline_tariff (id, rate_schedule_id, tariff_type_id, effective_date, tariff_rate) values (1, 1, 1, '2025-01-01', null);
        insert into pipeline_tariff_data (id, tariff_id, season_start_month, season_start_day, season_end_month, season_end_day, zone_from_id, zone_to_id, rate) values
            (1, 1, 1, 1, 12, 31, 1, 2, 0.50), (2, 1, 1, 1, 12, 31, 2, 2, 0.10);
        insert into contract (id, contract_num, their_contract_num) values (1, 'C-1', 'P-77'), (2, 'C-2', 'R-88');
        insert into contract_crude (id, contract_id, effective_date, pipe_loss_allowance, differential, is_diff_before_pipe_loss) values
            (1, 1, '2025-01-01', 0.002, 1.00, false), (2, 1, '2025-07-01', 0.05, 9.00, false), (3, 2, '2025-01-01', 0.01, 2.00, true);
        insert into contract_crude_point (id, contract_crude_id, point_id) values (1, 1, 1), (2, 2, 1), (3, 3, 2);
        insert into quality_bank_adjustment (id, contract_id, month, as_of_date) values (1, 1, '2025-06-01', '2025-07-05'), (2, 1, '2025-06-01', '2025-07-01');
        insert into quality_bank_adjustment_detail (id, quality_bank_adjustment_id, meter_id, qb1, qb2, qb3, qb4) values
            (1, 1, 1, 0.10, 0.05, null, 0.01), (2, 1, 9, 0.90, 0, 0, 0), (3, 2, 1, 0.50, 0, 0, 0);
        insert into deal (id, ticket_num, transaction_type_id, trading_date, start_date, end_date, buy_button, product_id, counterparty_id, internal_entity_id,
            broker_id, price_index_id, fixed_price_button, fixed_price, unit_fixed_price_id, volume, volume_type_id, premium_or_discount,
            unit_prem_disc_price_id, netting_contract_number) values
            (1, 'CRO1', 11, '2025-05-15', '2025-06-01', '2025-06-30', 1, 3, 2, 1, 0, null, 1, 70.00, 1, 1000, 1, -0.50, 1, 'C-1'),
            (2, 'CRO2', 11, '2025-05-15', '2025-06-01', '2025-06-30', 1, 3, 2, 1, 0, null, 1, 69.00, 1, 500, 1, 0.20, 1, null),
            (3, 'CRO3', 11, '2025-05-15', '2025-06-01', '2025-06-30', -1, 3, 3, 1, 0, 32, 0, null, null, 1500, 1, 0.25, 1, 'C-2'),
            (4, 'TRN1', null, null, '2025-06-01', '2025-06-30', null, 3, 1, 1, 0, null, null, null, null, null, null, null, null, null);
        insert into crude_supply (id, date) values (1, '2025-06-01'), (2, '2025-06-01'), (3, '2025-06-01');
        insert into crude_nomination (id, day, supply_nom_id, market_nom_id, receipt_deal_id, receipt_transfer_deal_id, receipt_pipe_id, receipt_point_id,
            receipt_meter_id, receipt_pipe_contract_id, receipt_nom_vol, delivery_deal_id, delivery_transfer_deal_id, delivery_pipe_id, delivery_point_id,
            delivery_meter_id, delivery_nom_vol, non_jurisdictional, is_agency, is_netback)
        select row_number() over (), d::date, s, m, rd, rt, 1, rp, rm, 1, v, dd, dt, 1, dp, dm, v, false, false, false
        from (values ('2025-06-02'), ('2025-06-03')) days(d), (values
            (1, 11, 1, null, 1, 1, 3, null, 2, 2, 1000), (2, 13, 2, null, 1, 1, 4, 4, 3, 3, 500), (3, 12, 4, 4, 3, 3, 3, null, 2, 2, 500)
        ) n(s, m, rd, rt, rp, rm, dd, dt, dp, dm, v);
        insert into crude_actual (id, actual_type_id, supply_nom_id, market_nom_id, last_transfer_id, volume, is_linked, saved_by, save_date) values
            (1, 1, 1, 11, null, 1990, false, 48, '2025-07-05'), (2, -1, 1, 11, null, 1985, false, 48, '2025-07-05'), (3, 1, 2, 12, 4, 995, false, 48, '2025-07-05');
        """;

    private static Task<List<PathValuationResult>> Value() => new PathValuaterCrude().GetValuationValues(new ValParams
    {
        AsOfDate = new(2025, 7, 10),
        PositionDateRanges = [new DateRange(DateStyle.Unknown, new(2025, 6, 1), new(2025, 6, 30))],
        CurrencyId = 1,
    });

    [Fact]
    public async Task GetValuationValues_ValuesDirectAndTransferPathsPerMonth()
    {
        var rows = await Value();

        // One row a month per path; the transfer legs are not paths of their own.
        Assert.Equal(["CRO1>CRO3 06-01", "CRO2>CRO3 06-01"], rows.Select(x => $"{x.ReceiptDeal}>{x.DeliveryDeal} {x.Day:MM-dd}").Order());
        // Path A receipt: 70.00 fixed; pipe loss after the differential -(70.00 × 0.002) = -0.14,
        // deduct -1.00, quality bank -(0.10 + 0.05 + 0.01) = -0.16 a bbl of the 1990 actual;
        // adjustment -0.50 - 0.14 - 1.00 - 0.16 = -1.80; no transport on a single leg.
        var a = rows.Single(x => x.ReceiptDeal == "CRO1");
        Assert.Equal((1, 11, (int?)null, false, "P-77"), (a.SupplyNomId, a.MarketNomId, a.LastTransferDealId, a.HasTransfers, a.ReceiptCounterpartyContractNum));
        Assert.Equal((2000m, 1990m, 70.00m, 70.00m, 0m, 0m), (a.ReceiptNomVol, a.ReceiptVol, a.ReceiptContractPrice, a.ReceiptCrudeBasePrice, a.ReceiptCrudeRollPrice, a.ReceiptCrudeArgusAdj1));
        Assert.Equal((-0.14m, 0.002m, -1.00m, -0.16m, -318.40m), (a.ReceiptPlaRate, a.ReceiptPlaPercentage, a.ReceiptPlaDeduct, a.ReceiptQbRate, a.ReceiptQbAmount));
        Assert.Equal((-1.80m, 0m, 68.20m, 68.20m, 135718.00m), (a.ReceiptPriceAdj, a.ReceiptTransportTotal, a.ReceiptPurchasePrice, a.ReceiptInvoicePrice, a.ReceiptInvoiceAmount));
        // Delivery: 68.05 = base 66.00 + roll 0.75 + Argus 1.30; pipe loss with the differential
        // first -((68.05 - 2.00) × 0.01) = -0.6605, deduct -2.00; adjustment 0.25 - 0.6605 - 2.00
        // = -2.4105; 65.6395 × 1985.
        Assert.Equal((68.05m, 66.00m, 0.75m, 1.30m, 0m), (R(a.DeliveryContractPrice), R(a.DeliveryCrudeBasePrice), R(a.DeliveryCrudeRollPrice), R(a.DeliveryCrudeArgusAdj1), a.DeliveryCrudeArgusAdj2));
        Assert.Equal((-0.6605m, -0.009706m, -2.00m, 0m, 0m), (R(a.DeliveryPlaRate!.Value), R(a.DeliveryPlaPercentage!.Value), a.DeliveryPlaDeduct, a.DeliveryQbRate, a.DeliveryQbAmount));
        Assert.Equal((2000m, 1985m, -2.4105m, 65.6395m, 130294.4075m), (a.DeliveryNomVol, a.DeliveryVol, R(a.DeliveryPriceAdj), R(a.DeliveryInvoicePrice), R(a.DeliveryInvoiceAmount)));

        // Path B, walked back from the market leg: both days' legs, M1→M3 at 0.50 and M3→M2 at
        // 0.10, so 0.60 a bbl over the 1000 nominated; 69.00 + 0.20 - 0.60 = 68.60 × 995.
        var b = rows.Single(x => x.ReceiptDeal == "CRO2");
        Assert.Equal((2, 12, 4, true), (b.SupplyNomId, b.MarketNomId, b.LastTransferDealId, b.HasTransfers));
        Assert.Equal(("M1", "K1", 1000m, 0.50m, 500m), (b.Leg1Meter, b.Leg1PipeContract, b.Leg1Vol, b.Leg1PipeRate, b.Leg1PipeAmount));
        Assert.Equal(("M3", 1000m, 0.10m, 100m), (b.Leg2Meter, b.Leg2Vol, b.Leg2PipeRate, b.Leg2PipeAmount));
        Assert.Equal((1000m, 995m, 69.00m, 0.20m, (decimal?)null, 0m), (b.ReceiptNomVol, b.ReceiptVol, b.ReceiptContractPrice, b.ReceiptPriceAdj, b.ReceiptPlaRate, b.ReceiptQbAmount));
        Assert.Equal((0.60m, 69.20m, 68.60m, 68257.00m), (b.ReceiptTransportTotal, b.ReceiptPurchasePrice, b.ReceiptInvoicePrice, b.ReceiptInvoiceAmount));
        Assert.Equal((1000m, 1000m, 65.6395m, 65639.50m), (b.DeliveryNomVol, b.DeliveryVol, R(b.DeliveryInvoicePrice), R(b.DeliveryInvoiceAmount)));

        // The texts: the buy side shows its price, the sell side its parts; the adjustment shows
        // the deal's own premium with pipe loss, deduct and quality bank taken back out.
        Assert.Equal("Price: 70.000000", PathValuaterCrude.GetPriceCalcText(a, true));
        Assert.Equal("Base: 66.000000\nRoll: 0.750000\nArgus1: 1.300000\nArgus2: 0.000000\n", PathValuaterCrude.GetPriceCalcText(a, false));
        Assert.Equal("Adj: -0.500000\nPLA: -0.140000\nDeduct: -1.000000\nQB: -0.160000\n", PathValuaterCrude.GetPriceAdjCalcText(a, true));
        Assert.Equal("Adj: 0.250000\nPLA: -0.660500\nDeduct: -2.000000\nQB: 0.000000\n", PathValuaterCrude.GetPriceAdjCalcText(a, false));
        Assert.Contains("Leg2 -- Vol: 1,000.000000 -- M3 -- Contract: K1", PathValuaterCommon.GetTransportCalcText(b));
    }

    [Fact]
    public async Task PipeLossAndQualityBankRules()
    {
        // C-1's term with the differential first, C-2's moved off the delivery point; C-1's newest
        // quality bank loses its M1 detail, a newer one is dated after today, and C-2 gets one at M2.
        using (var db = fixture.Db())
            db.Database.ExecuteSqlRaw("""
                update contract_crude set is_diff_before_pipe_loss = true where id = 1;
                update contract_crude_point set point_id = 3 where id = 3;
                delete from quality_bank_adjustment_detail where id = 1;
                insert into quality_bank_adjustment (id, contract_id, month, as_of_date) values (3, 1, '2025-06-01', '2099-01-01'), (4, 2, '2025-06-01', '2025-07-02');
                insert into quality_bank_adjustment_detail (id, quality_bank_adjustment_id, meter_id, qb1) values (4, 3, 1, 5.00), (5, 4, 3, 0.40), (6, 4, 2, -0.20), (7, 4, 2, 0.70);
                """);

        var a = (await Value()).Single(x => x.ReceiptDeal == "CRO1");

        // Receipt: -((70.00 - 1.00) × 0.002) = -0.138, as a share of 70.00; the adjustment of
        // today's newest as-of date has no M1 detail, so no quality bank (the older one's is not used).
        Assert.Equal((-0.138m, -0.001971m, -1.00m, 0m, 0m), (a.ReceiptPlaRate, R(a.ReceiptPlaPercentage!.Value), a.ReceiptPlaDeduct, a.ReceiptQbRate, a.ReceiptQbAmount));
        // Delivery: no term covers P2, so no pipe loss at all; the quality bank of meter M2 (its
        // lowest detail id): 0.20 × 1985; adjustment 0.25 + 0.20.
        Assert.Equal((0m, 0m, 0m, 0.20m, 397.00m, 0.45m), (a.DeliveryPlaRate, a.DeliveryPlaPercentage, a.DeliveryPlaDeduct, a.DeliveryQbRate, a.DeliveryQbAmount, a.DeliveryPriceAdj));
    }

    private static decimal R(decimal value) => Math.Round(value, 6);
}
