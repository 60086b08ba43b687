namespace RepGestionBase
{
    public class Programme
    {
        /// <summary>
        /// Takes the connection string of the management database and refreshes its views once.
        /// </summary>
        public static void Main(string[] args)
        {
            norteRo.Utilitaire.MaterialView.traitement(new ContexteReplicateur(args[0]));
        }
    }
}
