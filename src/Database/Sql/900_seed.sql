-- The rows the code itself needs: the user that the disabled-authentication path and the CME
-- download use, and the number of settlement files the CME download takes.
INSERT INTO app_user (id, user_name, display_name) VALUES (48, 'System', 'System');
SELECT setval(pg_get_serial_sequence('app_user', 'id'), 48);
INSERT INTO app_setting (name, value) VALUES ('CmeFileCount', '2');
