-- The crude path rows that PathValuaterCrude reads (Queries.Valuation.Paths): every crude
-- nomination leg with its deals, entities, pipes, points, meters and pipe contract, in the
-- columns of PathValuationResult. Each function takes the product id of the receipt deal.
create or replace view vw_crude_nomination_path as
select n.day,
    n.supply_nom_id,
    n.market_nom_id,
    null::int as last_transfer_deal_id,
    n.non_jurisdictional,
    n.is_agency,
    n.is_netback,
    false as has_transfers,
    null::int as tne_meter_id,
    n.receipt_deal_id,
    rd.ticket_num::text as receipt_deal,
    rd.product_id as receipt_product_id,
    rd.internal_entity_id as receipt_internal_entity_id,
    rie.short_name::text as receipt_internal_entity,
    rd.counterparty_id as receipt_counterparty_id,
    rc.name::text as receipt_counterparty,
    rc.short_name::text as receipt_counterparty_short,
    rdp.name::text as receipt_deal_purpose,
    n.receipt_transfer_deal_id,
    n.receipt_pipe_id,
    rp.pipe_short::text as receipt_pipe,
    n.receipt_point_id,
    rpt.common_code || ' (' || rpt.code || ')' as receipt_point,
    n.receipt_meter_id,
    rm.short_name::text as receipt_meter,
    n.receipt_pipe_contract_id,
    rk.name::text as receipt_pipe_contract,
    coalesce(n.receipt_nom_vol, 0) as receipt_nom_vol,
    rd.portfolio_id as receipt_portfolio_id,
    n.delivery_deal_id,
    dd.ticket_num::text as delivery_deal,
    dd.product_id as delivery_product_id,
    dd.internal_entity_id as delivery_internal_entity_id,
    die.short_name::text as delivery_internal_entity,
    dd.counterparty_id as delivery_counterparty_id,
    dc.name::text as delivery_counterparty,
    dc.short_name::text as delivery_counterparty_short,
    ddp.name::text as delivery_deal_purpose,
    n.delivery_transfer_deal_id,
    n.delivery_pipe_id,
    dp.pipe_short::text as delivery_pipe,
    n.delivery_point_id,
    dpt.common_code || ' (' || dpt.code || ')' as delivery_point,
    n.delivery_meter_id,
    dm.short_name::text as delivery_meter,
    -- A leg names one pipe contract, the receipt side's.
    n.receipt_pipe_contract_id as delivery_pipe_contract_id,
    rk.name::text as delivery_pipe_contract,
    coalesce(n.delivery_nom_vol, 0) as delivery_nom_vol
from crude_nomination n
left join deal rd on rd.id = n.receipt_deal_id
left join counterparty rie on rie.id = rd.internal_entity_id
left join counterparty rc on rc.id = rd.counterparty_id
left join deal_purpose_type rdp on rdp.id = rd.deal_purpose_id
left join pipeline rp on rp.id = n.receipt_pipe_id
left join point rpt on rpt.id = n.receipt_point_id
left join meter rm on rm.id = n.receipt_meter_id
left join pipeline_contract rk on rk.id = n.receipt_pipe_contract_id
left join deal dd on dd.id = n.delivery_deal_id
left join counterparty die on die.id = dd.internal_entity_id
left join counterparty dc on dc.id = dd.counterparty_id
left join deal_purpose_type ddp on ddp.id = dd.deal_purpose_id
left join pipeline dp on dp.id = n.delivery_pipe_id
left join point dpt on dpt.id = n.delivery_point_id
left join meter dm on dm.id = n.delivery_meter_id;

-- A supply nominated straight to a market: no transfer deal on either side.
create or replace function paths_fn_get_packaged_combined_noms(p_product_id int)
returns setof vw_crude_nomination_path language sql stable as $$
    select * from vw_crude_nomination_path v
    where v.receipt_product_id = p_product_id and v.receipt_transfer_deal_id is null and v.delivery_transfer_deal_id is null
$$;

-- The market-end legs of transfer chains: a transfer deal received, a market deal delivered.
create or replace function paths_fn_get_packaged_combined_delivery_transfers(p_product_id int)
returns setof vw_crude_nomination_path language sql stable as $$
    select * from vw_crude_nomination_path v
    where v.receipt_product_id = p_product_id and v.receipt_transfer_deal_id is not null and v.delivery_transfer_deal_id is null
$$;

-- Every other transfer leg: the delivery side is a transfer deal.
create or replace function paths_fn_get_packaged_combined_transfers(p_product_id int)
returns setof vw_crude_nomination_path language sql stable as $$
    select * from vw_crude_nomination_path v
    where v.receipt_product_id = p_product_id and v.delivery_transfer_deal_id is not null
$$;
