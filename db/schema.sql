-- QrXpress server tables: the columns the app's SQL reads and writes.

CREATE TABLE IF NOT EXISTS users (
    username VARCHAR(100) NOT NULL,
    email VARCHAR(255) NOT NULL PRIMARY KEY,
    password VARCHAR(255) NOT NULL,
    paid INT NOT NULL DEFAULT 0,
    join_date DATETIME NULL,
    save_tokens INT NOT NULL DEFAULT 0,
    used_gen_tokens INT NOT NULL DEFAULT 0,
    beneficiary INT NOT NULL DEFAULT 0,
    sub_date DATETIME NULL,
    sub_end DATETIME NULL,
    transaction_date DATETIME NULL,
    pending_transaction_date DATETIME NULL,
    verif_email INT NOT NULL DEFAULT 0,
    social_share INT NOT NULL DEFAULT 0
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS users_offline (
    id VARCHAR(32) NOT NULL PRIMARY KEY,
    device_name VARCHAR(255) NULL,
    linked_email VARCHAR(255) NULL,
    email VARCHAR(255) NULL,
    beneficiary INT NOT NULL DEFAULT 0,
    used_gen_tokens INT NOT NULL DEFAULT 0,
    save_tokens INT NOT NULL DEFAULT 0,
    paid INT NOT NULL DEFAULT 0,
    sub_date DATETIME NULL,
    sub_end DATETIME NULL,
    pending_transaction_date DATETIME NULL,
    created_at TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB;
