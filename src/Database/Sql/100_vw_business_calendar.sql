-- Business days: every weekday from 2000 through 2099 that is not in the holiday table.
create or replace view vw_business_calendar as
select d::date as date,
    date_trunc('month', d)::date as first_of_month,
    (date_trunc('month', d) + interval '1 month' - interval '1 day')::date as last_of_month
from generate_series(date '2000-01-01', date '2099-12-31', interval '1 day') d
where extract(isodow from d) < 6
    and not exists (select 1 from holiday h where h.holiday_date = d::date);
