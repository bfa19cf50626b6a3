-- The Widget Framework's SQLite database (tmwf.db, made from this file by server/install.sh): the products whose widgets
-- the framework holds, which 021 PolicyMigrator lists.
CREATE TABLE WIDGET_COMPONENT_CATEGORY (category_product_id TEXT NOT NULL PRIMARY KEY);
INSERT INTO WIDGET_COMPONENT_CATEGORY VALUES ('1');
INSERT INTO WIDGET_COMPONENT_CATEGORY VALUES ('2');
INSERT INTO WIDGET_COMPONENT_CATEGORY VALUES ('15.4');
