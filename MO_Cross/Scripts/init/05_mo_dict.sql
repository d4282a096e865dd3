create table mo_dict.versions (
    "name" text,
    version text
);

create table mo_dict.kbk (
    kod text,
    naim text,
    year integer
);

create table mo_dict.oktmo (
    kod text,
    razdel text,
    naim text,
    centrum text,
    coment text
);

create table mo_dict.okved_all (
    razdel text,
    kod text,
    naim text,
    "text" text
);

create table mo_dict.okved (
    id integer,
    name_str text,
    okved text,
    kod_str text,
    nachalo text,
    konec text,
    kod_str1 text,
    adm text
);

create table mo_dict.okved_system (
    id integer,
    name_str text,
    okved text,
    kod_str text,
    nachalo text,
    konec text
);

create table mo_dict.listkbk1 (
    id integer,
    naim text,
    idl integer
);

create table mo_dict.listkbk2 (
    id integer,
    idparent integer,
    kbk text,
    naim text,
    data_begin text,
    data_end text
);

create table mo_dict.fed_budget (
    kod text,
    naim text,
    fed_bud numeric,
    reg_bud numeric,
    bud_m_mr numeric,
    bud_m_p numeric,
    bud_m_go numeric,
    bud_m_dop numeric,
    bud_m_gd numeric,
    bud_m_vr numeric,
    bud_m_ps numeric,
    bud_dr_reg numeric,
    bud_ffoms numeric,
    bud_tfoms numeric,
    bud_fss numeric,
    bud_pfr numeric,
    year integer
);

create table mo_dict.reg_budget (
    okato text,
    kod text,
    naim text,
    reg_bud numeric,
    bud_m_mr numeric,
    bud_m_p numeric,
    bud_m_go numeric,
    bud_m_dop numeric,
    bud_m_gd numeric,
    bud_m_vr numeric,
    bud_m_ps numeric,
    bud_dr_reg numeric,
    bud_ffoms numeric,
    bud_tfoms numeric,
    bud_fss numeric,
    bud_pfr numeric,
    oktmo text,
    year integer
);

create table mo_dict.rnrdb (
    kbk text,
    oktmo text,
    fed_bud numeric,
    year integer
);
