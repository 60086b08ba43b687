-- Tables of the management database that the showroom views read, with only the columns they use.
CREATE TABLE collection (no_collection integer, date_debut date, analysedatedebut date, analysedatefin date);
CREATE TABLE classification (no_classification integer, no_classificationlien integer, t_niveau integer);
CREATE TABLE modele (no_modele integer, no_marque integer, no_classification integer);
CREATE TABLE critmod (no_critmod integer, no_modele integer, no_saison integer, quarantaine integer);
CREATE TABLE article (no_article integer, no_critmod integer, no_magasin integer, stock numeric, pamp numeric);
CREATE TABLE entcde (no_entcde integer, no_collection integer, quarantaine integer, annulation boolean, maj integer);
CREATE TABLE ligcde (no_entcde integer, no_critmod integer, qt_cde numeric);
CREATE TABLE entmvt (no_entmvt integer, no_collection integer, quarantaine integer, annulation boolean, maj integer, flag_type integer);
CREATE TABLE ligmvt (no_entmvt integer, no_critmod integer, qt_liv numeric);
CREATE TABLE mvtmagasin (no_mvtmagasin integer, annulation boolean, maj integer);
CREATE TABLE mvtlig (no_mvtlig integer, no_mvtmagasin integer);
CREATE TABLE mvtdet (no_article integer, no_mvtlig integer, t_typeent integer, qt_mvt numeric, t_datevaleur date);
CREATE TABLE detvte (no_article integer, qt_vte numeric, pamp numeric, date_vte date);
