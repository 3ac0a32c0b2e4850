-- Stand-in for the talnerex.SPS platform database on PostgreSQL: the schema metadata, the functions that define
-- classes and types, and the platform classes that Valnonex.BizLogic.Common reads and writes.
-- Every class is a table named as the class: ID, UsedInType (the owning object) and "expression-objectid".

create table SPSSchemaClass (ID uuid primary key, Name text not null unique, ClassType int not null, DisplayName text, DisplayExpression text);
create table SPSSchemaAttribute (ClassID uuid not null references SPSSchemaClass, Name text not null, AttributeType int not null,
    DisplayName text, ReferencedClass text, PickupKey text, primary key (ClassID, Name));
create table SPSSchemaType (ID uuid primary key, Name text not null unique, DisplayExpression text, AutoNumberClassID uuid, AutoNumberAttribute text);
create table SPSSchemaTypeClass (TypeID uuid not null references SPSSchemaType, ClassID uuid not null references SPSSchemaClass,
    Cardinality int not null, Position int not null, primary key (TypeID, ClassID));

-- ClassType 0 is a normal class, 1 a pickup (Value, DisplayString, Position, Hidden).
create function SPSDefineClass(p_id uuid, p_name text, p_classtype int, p_displayname text, p_displayexpression text) returns void as $$
begin
    insert into SPSSchemaClass values (p_id, p_name, p_classtype, p_displayname, p_displayexpression);
    execute format('create table %I (ID uuid primary key, UsedInType uuid, "expression-objectid" uuid generated always as (UsedInType) stored)', lower(p_name));
    if p_classtype = 1 then
        execute format('alter table %I add Value int not null, add DisplayString text, add Position int, add Hidden int not null default 0', lower(p_name));
    end if;
end $$ language plpgsql;

-- AttributeType as talnerex.SPS.DataLayer.Schema.AttributeType; a currency amount (7) gets its currency column <name>__CC.
create function SPSDefineAttribute(p_class text, p_name text, p_attributetype int, p_sqltype text,
    p_displayname text default null, p_referencedclass text default null, p_pickupkey text default null) returns void as $$
begin
    insert into SPSSchemaAttribute select ID, p_name, p_attributetype, p_displayname, p_referencedclass, p_pickupkey from SPSSchemaClass where Name = p_class;
    execute format('alter table %I add %I %s', lower(p_class), lower(p_name), p_sqltype);
    if p_attributetype = 7 then
        execute format('alter table %I add %I text', lower(p_class), lower(p_name || '__CC'));
    end if;
end $$ language plpgsql;

-- Cardinality as talnerex.SPS.DataLayer.Schema.Cardinality; the class at the lowest position is the type's main class.
create function SPSAddTypeClass(p_type text, p_class text, p_cardinality int, p_position int) returns void as $$
    insert into SPSSchemaTypeClass select t.ID, c.ID, p_cardinality, p_position from SPSSchemaType t, SPSSchemaClass c where t.Name = p_type and c.Name = p_class;
$$ language sql;

select SPSDefineClass('5b1f0a52-41c3-4d8e-9a36-1f0c2b7d9e01', 'SPSSystemCultureClassBase', 0, 'Culture', 'Name');
select SPSDefineAttribute('SPSSystemCultureClassBase', 'Name', 1, 'text', 'Name');
select SPSDefineAttribute('SPSSystemCultureClassBase', 'Country', 1, 'text', 'Country');
select SPSDefineAttribute('SPSSystemCultureClassBase', 'Locale', 2, 'int', 'Locale');

select SPSDefineClass('5b1f0a52-41c3-4d8e-9a36-1f0c2b7d9e02', 'SPSLocationClassBase', 0, 'Location', 'Name');
select SPSDefineAttribute('SPSLocationClassBase', 'Name', 1, 'text', 'Name');
select SPSDefineAttribute('SPSLocationClassBase', 'DefaultCulture', 1, 'uuid', 'Default culture', 'SPSSystemCultureClassBase');

select SPSDefineClass('5b1f0a52-41c3-4d8e-9a36-1f0c2b7d9e03', 'SPSCommonPickupObjectStatus', 1, 'State', 'DisplayString');
select SPSDefineClass('5b1f0a52-41c3-4d8e-9a36-1f0c2b7d9e04', 'SPSCommonPickupObjectStateReason', 1, 'State reason', 'DisplayString');
select SPSDefineClass('5b1f0a52-41c3-4d8e-9a36-1f0c2b7d9e05', 'SPSJournalEntryPickupType', 1, 'Journal entry type', 'DisplayString');
select SPSDefineAttribute('SPSJournalEntryPickupType', 'Image', 1, 'text', 'Image');
select SPSDefineAttribute('SPSJournalEntryPickupType', 'VisibleInPortal', 3, 'int not null default 0', 'Visible in portal');

select SPSDefineClass('5b1f0a52-41c3-4d8e-9a36-1f0c2b7d9e06', 'SPSCommonClassBase', 0, 'Common', null);
select SPSDefineAttribute('SPSCommonClassBase', 'TypeID', 1, 'uuid', 'Type');
select SPSDefineAttribute('SPSCommonClassBase', 'State', 2, 'int', 'State', 'SPSCommonPickupObjectStatus', 'Value');
select SPSDefineAttribute('SPSCommonClassBase', 'Location', 1, 'uuid', 'Location', 'SPSLocationClassBase');

select SPSDefineClass('5b1f0a52-41c3-4d8e-9a36-1f0c2b7d9e07', 'SPSUserClassBase', 0, 'User', 'concat(FirstName, '' '', LastName)');
select SPSDefineAttribute('SPSUserClassBase', a.name, a.type, a.sqltype, a.name) from (values
    ('FirstName', 1, 'text'), ('LastName', 1, 'text'), ('Photo', 1, 'text'), ('Gender', 2, 'int'), ('Position', 1, 'text'),
    ('MailAddress', 1, 'text'), ('EmailSignature', 1, 'uuid'), ('BusinessPhone', 1, 'text'), ('UserProfileXml', 8, 'bytea'),
    ('WorkingDayStart', 1, 'text'), ('WorkingDayEnd', 1, 'text'), ('Currency', 1, 'text'), ('PreferredMailCulture', 1, 'uuid'),
    ('MailContentType', 2, 'int')) as a(name, type, sqltype);

insert into SPSSchemaType (ID, Name, DisplayExpression) values ('5b1f0a52-41c3-4d8e-9a36-1f0c2b7d9e10', 'SPSUserType', 'concat(FirstName, '' '', LastName)');
select SPSAddTypeClass('SPSUserType', 'SPSUserClassBase', 0, 0);
select SPSAddTypeClass('SPSUserType', 'SPSCommonClassBase', 0, 1);

select SPSDefineClass('cee3c1c2-e39f-47de-91a7-669edee8dce3', 'SPSActivityClassUnitOfWork', 0, 'Journal', null);
select SPSDefineAttribute('SPSActivityClassUnitOfWork', 'TypeID', 1, 'uuid', 'Type');
select SPSDefineAttribute('SPSActivityClassUnitOfWork', 'CreatedDate', 4, 'timestamp', 'Created');
select SPSDefineAttribute('SPSActivityClassUnitOfWork', 'OriginalSolutionHTML', 1, 'text', 'Comments');
select SPSDefineAttribute('SPSActivityClassUnitOfWork', 'OriginalSolution', 1, 'text', 'Comments as text');
select SPSDefineAttribute('SPSActivityClassUnitOfWork', 'ActivityAction', 2, 'int', 'Entry type', 'SPSJournalEntryPickupType', 'Value');
select SPSDefineAttribute('SPSActivityClassUnitOfWork', 'Creator', 1, 'uuid', 'Creator', 'SPSUserClassBase');
select SPSDefineAttribute('SPSActivityClassUnitOfWork', 'SolutionParams', 1, 'text', 'Parameters');
select SPSDefineAttribute('SPSActivityClassUnitOfWork', 'VisibleInPortal', 3, 'int not null default 0', 'Visible in portal');
