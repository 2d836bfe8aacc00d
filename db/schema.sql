-- elriDor database: the tables that Global reads and writes, and the settings rows every run
-- needs. Loading it again drops and recreates every table. Merchants, their SOs, transactions
-- and wallets are the user's input.

DROP TABLE IF EXISTS so_config, sys_config, sms_config, sys_accounts, utilities, public_holidays,
    merchants, merchant_sos, merchant_transactions, so_history, payments, tokens,
    bo_module_notifications, wallets, wallet_transactions;

CREATE TABLE so_config (
    srv_rt_ms_time_delay int NOT NULL,
    srv_eow_ms_time_delay int NOT NULL,
    srv_eobd_ms_time_delay int NOT NULL,
    srv_rec_ms_time_delay int NOT NULL,
    srv_minutes_to_notify_maintenance int NOT NULL,
    srv_auto_switch boolean NOT NULL,
    eow_time text NOT NULL,
    eobd_time text NOT NULL,
    eow_day text NOT NULL,
    ext_trsf_time text NOT NULL,
    contact_phone_number text,
    is_production boolean NOT NULL,
    is_process_on boolean NOT NULL,
    maintenance_start timestamp,
    maintenance_end timestamp
);

CREATE TABLE sys_config (mobile_nbrs_to_alert text);

CREATE TABLE sms_config (sms_sender text, sms_sender_id text, sms_username text, sms_password text);

-- account_no is stored encrypted by AESEncDecryption.
CREATE TABLE sys_accounts (account_no text NOT NULL, description text NOT NULL);

CREATE TABLE utilities (utility_key text NOT NULL, utility_value text, is_production boolean NOT NULL);

CREATE TABLE public_holidays (holiday_date date PRIMARY KEY, description text);

CREATE TABLE merchants (
    merchant_id serial PRIMARY KEY,
    name text NOT NULL,
    email text,
    so_min_amount numeric(18, 2) NOT NULL DEFAULT 0,
    last_so_date timestamp
);

-- The SOs a merchant registered: so_type is EOBD, EOW or RT; commission is a percent.
CREATE TABLE merchant_sos (
    so_id serial PRIMARY KEY,
    merchant_id int NOT NULL REFERENCES merchants,
    so_type text NOT NULL,
    debit_account_number text,
    beneficiary_account text NOT NULL,
    beneficiary_name text,
    beneficiary_bank text,
    bank_bic text,
    bank_name text NOT NULL,
    country text,
    currency text,
    charging_option text,
    purpose_of_payment_code text,
    receiver_phone text,
    commission numeric(9, 4) NOT NULL DEFAULT 0,
    commission_limit numeric(18, 2) NOT NULL DEFAULT 0,
    is_wallet_so boolean NOT NULL DEFAULT false
);

-- amount includes tips. reconciliation_status: 0 not in an SO, 1 in a paid SO, 2 reconciled.
CREATE TABLE merchant_transactions (
    transaction_unique_number text PRIMARY KEY,
    merchant_id int NOT NULL REFERENCES merchants,
    tran_date timestamp NOT NULL,
    amount numeric(18, 2) NOT NULL,
    tips numeric(18, 2) NOT NULL DEFAULT 0,
    tran_type text,
    sender_name text,
    reconciliation_status int NOT NULL DEFAULT 0
);

CREATE TABLE so_history (
    so_unique_number text PRIMARY KEY,
    merchant_id int NOT NULL,
    merchant_so_id int NOT NULL,
    so_type text NOT NULL,
    iban text NOT NULL,
    file_path text,
    total_amount numeric(18, 2) NOT NULL,
    total_commission numeric(18, 2) NOT NULL,
    total_nbr_of_records int NOT NULL,
    map_to_trans text,
    created_at timestamp NOT NULL DEFAULT now()
);

CREATE TABLE payments (
    payment_id text PRIMARY KEY,
    so_unique_number text NOT NULL,
    payment_status text,
    updated_at timestamp NOT NULL DEFAULT now()
);

CREATE TABLE tokens (
    id serial PRIMARY KEY,
    access_token text NOT NULL,
    token_type text NOT NULL,
    created_at timestamp NOT NULL DEFAULT now()
);

CREATE TABLE bo_module_notifications (
    id serial PRIMARY KEY,
    subject text,
    body text,
    module_name text,
    date timestamp,
    priority int
);

-- iban is stored encrypted by AESEncDecryption.
CREATE TABLE wallets (
    user_id int PRIMARY KEY,
    full_name text,
    mobile_no text,
    iban text UNIQUE,
    max_balance_amount numeric(18, 2) NOT NULL DEFAULT 0,
    daily_credit_limit numeric(18, 2) NOT NULL DEFAULT 0,
    weekly_credit_limit numeric(18, 2) NOT NULL DEFAULT 0,
    monthly_credit_limit numeric(18, 2) NOT NULL DEFAULT 0
);

CREATE TABLE wallet_transactions (
    id serial PRIMARY KEY,
    user_id int NOT NULL REFERENCES wallets,
    amount numeric(18, 2) NOT NULL,
    is_credit boolean NOT NULL,
    is_completed boolean NOT NULL,
    tran_date timestamp NOT NULL DEFAULT now(),
    description text
);

INSERT INTO so_config VALUES (60000, 3600000, 3600000, 300000, 30, false, '17', '18', 'Friday', '15', '+35699000000', false, true, NULL, NULL);

INSERT INTO sys_config VALUES ('+35699000001');

INSERT INTO sms_config VALUES ('http://127.0.0.1:8082/sms', 'ELRIDOR', 'elridor', 'sms-pass');

INSERT INTO sys_accounts VALUES ('wXgZ0FFWb9O/PcxLU1EAaeQbvKESj7ksi4dKitq7Ykk=', 'IXRIRIO wallets account');

INSERT INTO utilities SELECT k, v, p FROM (VALUES
    ('astroBankApiURL', 'http://127.0.0.1:8081'),
    ('client_id', 'elridor-client'),
    ('client_secret', 'elridor-secret'),
    ('grant_type', 'password'),
    ('scope', 'payments'),
    ('username', 'elridor'),
    ('password', 'elridor-pass'),
    ('POSTToken', 'http://127.0.0.1:8081/token'),
    ('POSTInitiatePayment', 'http://127.0.0.1:8081/payments'),
    ('POSTSubmitPayment', 'http://127.0.0.1:8081/payments/PaymentID/submit'),
    ('GETPayment', 'http://127.0.0.1:8081/payments/PaymentID')
) AS settings (k, v) CROSS JOIN (VALUES (false), (true)) AS production (p);
