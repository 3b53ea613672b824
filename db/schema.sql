-- ComputerSalesApp database: run as the PostgreSQL superuser (psql -f db/schema.sql).
-- Drops and recreates the database dbwork, its owner sales_user and the schema syvivel.
drop database if exists dbwork with (force);
drop role if exists sales_user;
create role sales_user login password 'CHANGE_ME';
create database dbwork owner sales_user;

\connect dbwork
create extension pgcrypto schema public;
set role sales_user;
create schema syvivel;
set search_path = syvivel, public;

create type app_role as enum ('admin', 'user');

create table warehouses (
    warehouse_id integer generated always as identity primary key,
    warehouse_number varchar(30) not null unique,
    address text not null,
    capacity integer not null check (capacity >= 0)
);

create table employees (
    employee_id integer generated always as identity primary key,
    last_name varchar(80) not null,
    first_name varchar(80) not null,
    middle_name varchar(80),
    position_name varchar(100) not null,
    birth_date date not null check (birth_date < current_date)
);

create table customers (
    customer_id integer generated always as identity primary key,
    last_name varchar(80) not null,
    first_name varchar(80) not null,
    middle_name varchar(80),
    address text,
    phone varchar(20)
);

create table app_users (
    user_id integer generated always as identity primary key,
    login varchar(80) not null unique,
    password_hash text not null,
    role app_role not null,
    is_active boolean not null default true,
    employee_id integer references employees,
    customer_id integer references customers
);

create table employee_warehouses (
    employee_warehouse_id integer generated always as identity primary key,
    employee_id integer not null references employees,
    warehouse_id integer not null references warehouses,
    start_date date not null
);

create table products (
    product_id integer generated always as identity primary key,
    product_name varchar(150) not null,
    manufacturer varchar(120) not null,
    characteristics text,
    price numeric(12,2) not null check (price >= 0)
);

create table inventory (
    inventory_id integer generated always as identity primary key,
    warehouse_id integer not null references warehouses,
    product_id integer not null references products,
    quantity integer not null check (quantity >= 0),
    unique (warehouse_id, product_id)
);

create table orders (
    order_id integer generated always as identity primary key,
    customer_id integer not null references customers,
    employee_id integer not null references employees,
    warehouse_id integer not null references warehouses,
    order_date date not null default current_date,
    status varchar(20) not null check (status in ('создан', 'в работе', 'выполнен', 'отменён'))
);

create table order_items (
    order_item_id integer generated always as identity primary key,
    order_id integer not null references orders,
    product_id integer not null references products,
    quantity integer not null check (quantity > 0),
    unit_price numeric(12,2) not null check (unit_price >= 0)
);

create table audit_log (
    audit_id integer generated always as identity primary key,
    changed_at timestamptz not null default now(),
    db_user text not null default current_user,
    table_name text not null,
    operation text not null,
    record_id integer,
    old_data jsonb,
    new_data jsonb
);

-- The active user whose password matches its bcrypt hash; no row otherwise.
create function fn_authenticate_user(p_login text, p_password text)
returns table (user_id integer, login varchar, role app_role, customer_id integer)
language sql stable as $$
    select u.user_id, u.login, u.role, u.customer_id
    from syvivel.app_users u
    where u.login = p_login
      and u.is_active
      and u.password_hash = public.crypt(p_password, u.password_hash);
$$;

-- Every change of a shop table; the trigger's argument names the table's id column.
create function fn_audit() returns trigger
language plpgsql as $$
declare
    old_data jsonb := case when tg_op <> 'INSERT' then to_jsonb(old) end;
    new_data jsonb := case when tg_op <> 'DELETE' then to_jsonb(new) end;
begin
    insert into syvivel.audit_log (table_name, operation, record_id, old_data, new_data)
    values (tg_table_name, tg_op, (coalesce(new_data, old_data) ->> tg_argv[0])::integer, old_data, new_data);
    return null;
end;
$$;

create trigger trg_audit after insert or update or delete on warehouses for each row execute function fn_audit('warehouse_id');
create trigger trg_audit after insert or update or delete on employees for each row execute function fn_audit('employee_id');
create trigger trg_audit after insert or update or delete on customers for each row execute function fn_audit('customer_id');
create trigger trg_audit after insert or update or delete on app_users for each row execute function fn_audit('user_id');
create trigger trg_audit after insert or update or delete on employee_warehouses for each row execute function fn_audit('employee_warehouse_id');
create trigger trg_audit after insert or update or delete on products for each row execute function fn_audit('product_id');
create trigger trg_audit after insert or update or delete on inventory for each row execute function fn_audit('inventory_id');
create trigger trg_audit after insert or update or delete on orders for each row execute function fn_audit('order_id');
create trigger trg_audit after insert or update or delete on order_items for each row execute function fn_audit('order_item_id');

-- Keeps the stock of the order's warehouse in step with its items;
-- an item whose quantity the stock can't cover is skipped (0 rows affected).
create function fn_order_item_stock() returns trigger
language plpgsql as $$
begin
    if tg_op <> 'INSERT' then
        update syvivel.inventory i set quantity = i.quantity + old.quantity
        from syvivel.orders o
        where o.order_id = old.order_id and i.warehouse_id = o.warehouse_id and i.product_id = old.product_id;
    end if;

    if tg_op = 'DELETE' then
        return old;
    end if;

    update syvivel.inventory i set quantity = i.quantity - new.quantity
    from syvivel.orders o
    where o.order_id = new.order_id and i.warehouse_id = o.warehouse_id and i.product_id = new.product_id
      and i.quantity >= new.quantity;

    if not found then
        if tg_op = 'UPDATE' then
            update syvivel.inventory i set quantity = i.quantity - old.quantity
            from syvivel.orders o
            where o.order_id = old.order_id and i.warehouse_id = o.warehouse_id and i.product_id = old.product_id;
        end if;
        return null;
    end if;

    return new;
end;
$$;

create trigger trg_order_item_stock before insert or update or delete on order_items
for each row execute function fn_order_item_stock();

-- The first administrator (README: login admin, password admin).
insert into app_users (login, password_hash, role)
values ('admin', public.crypt('admin', public.gen_salt('bf')), 'admin');
