-- The old MySQL version's databases (the columns its MySQLWorker wrote) with a few rows, for the migration.
SET NAMES utf8mb4;
DROP DATABASE IF EXISTS mo_data;
DROP DATABASE IF EXISTS mo_smev;
CREATE DATABASE mo_data CHARACTER SET utf8mb4;
CREATE DATABASE mo_smev CHARACTER SET utf8mb4;

CREATE TABLE mo_data.file_info (file_id int AUTO_INCREMENT PRIMARY KEY, file_name varchar(255), file_size bigint, file_type varchar(50),
    file_year int, file_month int, recipient_name varchar(255), sender_name varchar(255), sender_phone varchar(50), sender_position varchar(255),
    sender_fio varchar(255), docs_count varchar(20), group_count int, group_success_count int, group_error_count int, group_ready_count int,
    tax_accrued decimal(18,2), tax_received decimal(18,2));
CREATE TABLE mo_data.import_log (log_id int AUTO_INCREMENT PRIMARY KEY, file_id int, file_path varchar(500), import_data datetime,
    import_end_date datetime, import_status varchar(50), user_info text);
CREATE TABLE mo_data.bc_kls (file_id int, DOC_ID varchar(50), DATADOK date, S10100 varchar(20), S10200 varchar(20), S10300 varchar(255),
    S20100 varchar(20), S20200 varchar(20), S20300 varchar(20), N30100 decimal(18,2), N30110 decimal(18,2), N30120 decimal(18,2),
    N30130 decimal(18,2), N30140 decimal(18,2), N30200 decimal(18,2), N30210 decimal(18,2), N30220 decimal(18,2), N30230 decimal(18,2),
    N30240 decimal(18,2), N30300 decimal(18,2), N30310 decimal(18,2), N30320 decimal(18,2), N30330 decimal(18,2), N30340 decimal(18,2),
    N40100 decimal(18,2), N40110 decimal(18,2), N40120 decimal(18,2), N40130 decimal(18,2), N40140 decimal(18,2), N40200 decimal(18,2),
    N40300 decimal(18,2), N40400 decimal(18,2), N40600 decimal(18,2), N40610 decimal(18,2), N40620 decimal(18,2), N40630 decimal(18,2),
    N40700 decimal(18,2), N40710 decimal(18,2), N40720 decimal(18,2), N40730 decimal(18,2), N40800 decimal(18,2), N40810 decimal(18,2),
    N40820 decimal(18,2), N40830 decimal(18,2), N50000 decimal(18,2), N50100 decimal(18,2), N50200 decimal(18,2), N50300 decimal(18,2),
    N50400 decimal(18,2), S50500 varchar(20), S50700 varchar(20), S50800 varchar(20), S50900 varchar(20), N60000 decimal(18,2),
    S60100 varchar(20), S60200 varchar(20), S60300 varchar(20), S60400 varchar(20), S60500 varchar(20), S60600 varchar(20),
    S60700 varchar(20), S60800 varchar(20), S60900 varchar(20), N70000 decimal(18,2));
CREATE TABLE mo_smev.file_info (file_id int AUTO_INCREMENT PRIMARY KEY, file_name varchar(255), file_type varchar(20), request_id varchar(100),
    response_id varchar(100), message_number int, message_count int, date_from date, date_to date);
CREATE TABLE mo_smev.import_log (log_id int AUTO_INCREMENT PRIMARY KEY, file_id int, file_path varchar(500), import_data datetime,
    import_end_date datetime, import_status varchar(50), import_message text);
CREATE TABLE mo_smev.enp (file_id int, naim varchar(500), inn varchar(12), kpp varchar(9), summ decimal(18,2), `date` date,
    oktmo varchar(11), inn_adb varchar(12), kpp_adb varchar(9), kbk varchar(20));

INSERT INTO mo_data.file_info VALUES
 (1, 'BC_KLS_2023_01.txt', 2048, 'BC_KLS', 2023, 1, 'Финансовое управление', 'УФНС России', '8-800-222-22-22', 'Начальник отдела', 'Иванов И.И.', '2', 2, 2, 0, 2, 1500.50, 1200.00),
 (2, 'BC_KLS_2023_02.txt', 1024, 'BC_KLS', 2023, 2, 'Финансовое управление', 'УФНС России', '8-800-222-22-22', 'Начальник отдела', 'Иванов И.И.', '1', 1, 1, 0, 1, 300.00, 300.00);
INSERT INTO mo_data.import_log VALUES
 (1, 1, 'C:\\data\\BC_KLS_2023_01.txt', '2023-02-10 10:00:00', '2023-02-10 10:01:00', 'Успешно загружен', '{"Fam":"Петров"}'),
 (2, 2, 'C:\\data\\BC_KLS_2023_02.txt', '2023-03-10 10:00:00', '2023-03-10 10:01:00', 'Успешно загружен', '{"Fam":"Петров"}');
INSERT INTO mo_data.bc_kls (file_id, DOC_ID, DATADOK, S10100, S10200, S10300, S20100, N30100, N30200, N70000) VALUES
 (1, 'DOC1', '2023-01-15', '7701000001', '770101001', 'ООО "Ромашка"', '18210102010011000110', 1000.50, 800.00, 0),
 (1, 'DOC2', '2023-01-20', '7701000002', '770101001', 'ООО "Василёк"', '18210102010011000110', 500.00, 400.00, 0),
 (2, 'DOC3', '2023-02-15', '7701000001', '770101001', 'ООО "Ромашка"', '18210102010011000110', 300.00, 300.00, 12.34);
INSERT INTO mo_smev.file_info VALUES
 (1, 'ENP_2023_01.xml', 'ENP', 'req-1', 'resp-1', 1, 1, '2023-01-09', '2023-01-31');
INSERT INTO mo_smev.import_log VALUES
 (1, 1, 'C:\\data\\ENP_2023_01.xml', '2023-02-01 09:00:00', '2023-02-01 09:00:30', 'Успешно загружен', '');
INSERT INTO mo_smev.enp VALUES
 (1, 'Сидоров Сидор Сидорович', '770100000003', '', 250.75, '2023-01-09', '45000000', '7727406020', '770801001', '18210102010011000110'),
 (1, 'ООО "Ромашка"', '7701000001', '770101001', 1000.00, '2023-01-31', '45000000', '7727406020', '770801001', '18210102010011000110');
