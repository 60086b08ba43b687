using Npgsql;

namespace RepGestionBase
{
    /// <summary>
    /// The replicator's context: runs statements on the management database.
    /// </summary>
    public class ContexteReplicateur
    {
        private readonly string chaineConnexion;

        public ContexteReplicateur(string chaineConnexion)
        {
            this.chaineConnexion = chaineConnexion;
        }

        /// <summary>
        /// Runs one statement; a failing statement throws PostgreSQL's error to the caller.
        /// </summary>
        public void SQLExecute(string requete)
        {
            using (NpgsqlConnection connexion = new NpgsqlConnection(chaineConnexion))
            {
                connexion.Open();
                using (NpgsqlCommand commande = new NpgsqlCommand(requete, connexion))
                {
                    commande.ExecuteNonQuery();
                }
            }
        }
    }
}
