-- The variable volumes of deals with the deal's filter columns. date_key is the first of the
-- month for Total-type deals (volume type 2), whose rows hold a month's total, otherwise the
-- row's day.
create or replace view vw_val_deal_volume as
select v.deal_id,
    case when d.volume_type_id = 2 then date_trunc('month', v.start_date)::date else v.start_date end as date_key,
    v.physical_volume,
    v.financial_volume,
    v.start_date,
    v.end_date,
    d.ticket_num,
    d.trading_date,
    d.accounting_month,
    d.deal_status_id,
    d.book_id,
    d.broker_id,
    d.broker_account_id,
    d.buy_button,
    d.product_id,
    d.counterparty_id,
    d.deal_purpose_id,
    d.physical_deal_type_id,
    d.hypothetical_id,
    d.internal_entity_id,
    d.pipeline_id,
    d.pipeline_source_delivery_id,
    d.point_id,
    d.portfolio_id,
    d.price_index_id,
    d.price_index_id2,
    d.region_id,
    d.strategy_id,
    d.trader_id,
    d.transaction_type_id,
    d.is_pooled_future_deal,
    d.wasp_num
from deal_volume v
join deal d on d.id = v.deal_id;
