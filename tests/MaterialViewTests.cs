using System;
using System.IO;
using System.Linq;
using Npgsql;
using NpgsqlTypes;
using Xunit;

namespace norteRo.Utilitaire.Tests
{
    /// <summary>
    /// Runs traitement as the start does, on a new database loaded with src/schema.sql, on the
    /// server that PG_CONNEXION names.
    /// </summary>
    public class MaterialViewTests : IDisposable
    {
        private readonly string nomBase = "mv_" + Guid.NewGuid().ToString("N");
        private readonly string serveur = Environment.GetEnvironmentVariable("PG_CONNEXION");
        private readonly string chaineConnexion;

        public MaterialViewTests()
        {
            Executer(serveur, "CREATE DATABASE " + nomBase);
            chaineConnexion = new NpgsqlConnectionStringBuilder(serveur) { Database = nomBase }.ConnectionString;
            Executer(chaineConnexion, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../src/schema.sql")));
        }

        public void Dispose()
        {
            Executer(serveur, "DROP DATABASE " + nomBase + " WITH (FORCE)");
        }

        [Fact]
        public void PremierPassageCalculeLesCinqVues()
        {
            Charger();
            MaterialView.traitement(new RepGestionBase.ContexteReplicateur(chaineConnexion));
            // A line a view, in the views' column order: orders (countref, qt_cde, brand, collection,
            // classification), deliveries (qt_liv, ...), then per shop stock (pastock, stock, shop,
            // collection, classification, brand), receipts (recus, shop, ...), sales (qt_vte, pavte, shop, ...).
            Assert.Equal(
                "(1,10,7,1,10)\n" +
                "(20,7,1,10)\n" +
                "(10,5,1,1,1,7) (12,3,2,1,1,7)\n" +
                "(4,1,1,1,7) (6,2,1,1,7)\n" +
                "(1,3,2,1,1,7) (2,10,1,1,1,7)", Vues());
        }

        [Fact]
        public void PassageSuivantRafraichitLesVues()
        {
            Charger();
            MaterialView.traitement(new RepGestionBase.ContexteReplicateur(chaineConnexion));
            // A new reference, 4, ordered, delivered, in stock, received and sold in shop 3.
            Inserer("critmod", "4 1 1 0");
            Inserer("ligcde", "1 4 5");
            Inserer("ligmvt", "1 4 6");
            Inserer("article", "5 4 3 2 3");
            Inserer("mvtdet", "5 1 128 7 2026-03-01");
            Inserer("detvte", "5 1 4 2026-02-01");
            MaterialView.traitement(new RepGestionBase.ContexteReplicateur(chaineConnexion));
            Assert.Equal(
                "(2,15,7,1,10)\n" +
                "(26,7,1,10)\n" +
                "(10,5,1,1,1,7) (12,3,2,1,1,7) (6,2,3,1,1,7)\n" +
                "(4,1,1,1,7) (6,2,1,1,7) (7,3,1,1,7)\n" +
                "(1,3,2,1,1,7) (1,4,3,1,1,7) (2,10,1,1,1,7)", Vues());
        }

        [Fact]
        public void InstructionEnEchecLaisseLesVuesSuivantes()
        {
            Executer(chaineConnexion, "DROP TABLE mvtdet");
            PostgresException erreur = Assert.Throws<PostgresException>(() => MaterialView.traitement(new RepGestionBase.ContexteReplicateur(chaineConnexion)));
            Assert.Equal("42P01", erreur.SqlState);
            Assert.Equal("_view_showroom_commande_n_cde _view_showroom_commande_n_liv _view_showroom_hierarchie_stock",
                Lire("SELECT string_agg(matviewname, ' ' ORDER BY matviewname) FROM pg_matviews"));
        }

        /// <summary>
        /// Model 1 of brand 7 is in classification 100, under 10, under 1; reference 1 is sold in
        /// shops 1 and 2 in collection 1. Every other row is one that a filter leaves out.
        /// </summary>
        private void Charger()
        {
            Inserer("collection", "1 2026-01-01 2026-01-01 2026-03-31", "2 2026-07-01 2026-07-01 2026-09-30");
            Inserer("classification", "100 10 3", "10 1 2");
            Inserer("modele", "1 7 100");
            // Reference 2 is in quarantine, 3 is of season 32768; article 6 has no stock.
            Inserer("critmod", "1 1 1 0", "2 1 1 1", "3 1 32768 0");
            Inserer("article", "1 1 1 5 2", "2 1 2 3 4", "3 2 1 1 1", "4 3 1 1 1", "6 1 3 0 9");
            // Orders 2 to 4: in quarantine, cancelled, maj 1.
            Inserer("entcde", "1 1 0 false 2", "2 1 1 false 2", "3 1 0 true 2", "4 1 0 false 1");
            Inserer("ligcde", "1 1 10", "1 2 100", "1 3 100", "2 1 100", "3 1 100", "4 1 100");
            // Deliveries 2 to 5: in quarantine, cancelled, maj 1, flag_type 63.
            Inserer("entmvt", "1 1 0 false 2 0", "2 1 1 false 2 0", "3 1 0 true 2 0", "4 1 0 false 1 0", "5 1 0 false 2 63");
            Inserer("ligmvt", "1 1 20", "1 2 100", "1 3 100", "2 1 100", "3 1 100", "4 1 100", "5 1 100");
            Inserer("mvtmagasin", "1 false 2");
            Inserer("mvtlig", "1 1");
            // The receipt of 100 falls on collection 2's first day.
            Inserer("mvtdet", "1 1 128 4 2026-02-01", "1 1 128 100 2026-07-01", "2 1 128 6 2026-01-01",
                "3 1 128 100 2026-02-01", "4 1 128 100 2026-02-01");
            // The sale of 100 falls the day after collection 1's analysis ends.
            Inserer("detvte", "1 2 5 2026-03-31", "1 100 1 2026-04-01", "2 1 3 2026-01-01", "3 100 1 2026-02-01", "4 100 1 2026-02-01");
        }

        /// <summary>
        /// Inserts one row a string, its values parted by spaces and typed by PostgreSQL.
        /// </summary>
        private void Inserer(string table, params string[] lignes)
        {
            using (NpgsqlConnection connexion = new NpgsqlConnection(chaineConnexion))
            {
                connexion.Open();
                foreach (string ligne in lignes)
                {
                    string[] valeurs = ligne.Split(' ');
                    string parametres = string.Join(",", valeurs.Select((valeur, i) => "$" + (i + 1)));
                    using (NpgsqlCommand commande = new NpgsqlCommand("INSERT INTO " + table + " VALUES (" + parametres + ")", connexion))
                    {
                        foreach (string valeur in valeurs)
                        {
                            commande.Parameters.Add(new NpgsqlParameter { Value = valeur, NpgsqlDbType = NpgsqlDbType.Unknown });
                        }
                        commande.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// The five views, a line each, their rows in order of text.
        /// </summary>
        private string Vues()
        {
            return Lire("SELECT concat_ws(E'\\n', " + string.Join(", ", new[] { "commande_N_Cde", "commande_N_Liv", "Hierarchie_stock", "Hierarchie_liv", "Hierarchie_vte" }
                .Select(vue => "(SELECT string_agg(v::text, ' ' ORDER BY v::text) FROM _view_showroom_" + vue + " AS v)")) + ")");
        }

        private string Lire(string requete)
        {
            using (NpgsqlConnection connexion = new NpgsqlConnection(chaineConnexion))
            using (NpgsqlCommand commande = new NpgsqlCommand(requete, connexion))
            {
                connexion.Open();
                return (string)commande.ExecuteScalar();
            }
        }

        private static void Executer(string chaine, string requete)
        {
            new RepGestionBase.ContexteReplicateur(chaine).SQLExecute(requete);
        }
    }
}
