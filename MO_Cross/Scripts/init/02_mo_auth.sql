create table mo_auth.db_version (
    version text
);

create table mo_auth.organization (
    org_id integer primary key,
    json_data text
);

create table mo_auth.users (
    login text,
    pwd text,
    org_id integer,
    json_data text,
    is_admin boolean,
    privilege text
);
