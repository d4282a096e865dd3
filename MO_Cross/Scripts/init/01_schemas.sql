create schema mo_auth;
create schema mo_data;
create schema mo_enp;
create schema mo_dict;
