insert into mo_auth.db_version (version) values ('1.0.0');

insert into mo_dict.versions ("name", version) values
    ('kbk', '2000-01-01'),
    ('oktmo', '2000-01-01'),
    ('okved', '2000-01-01');
