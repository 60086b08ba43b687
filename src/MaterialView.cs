/*
 * Builds five PostgreSQL materialized views that summarise, per brand, collection and
 * classification, quantities ordered, quantities delivered, and (per shop) stock value, receipts
 * and sales. For each view the code runs the same three statements in order: create it if absent,
 * add a unique index on its grouping keys, then refresh it. All work goes through the replicator
 * context's SQLExecute, so the views are built against whatever connection that context holds.
 * Nothing is returned, and any SQL error is left to the context to handle.
 */
namespace norteRo.Utilitaire
{
    public class MaterialView
    {
        /// <summary>
        /// Safe to run repeatedly, because each CREATE uses IF NOT EXISTS. As a result, editing a
        /// view's SELECT here does not change a view that already exists in the database; only its
        /// data is recomputed by the REFRESH.
        /// </summary>
        public static void traitement(RepGestionBase.ContexteReplicateur ctx)
        {
            // Order totals per brand, collection and parent classification
            // (no_classificationlien). countref is the number of distinct no_critmod. The WHERE
            // tests on c and e columns drop any order line whose critmod or header did not join,
            // because a NULL never equals 0. In effect those LEFT JOINs act as inner joins.
            ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_commande_N_Cde AS SELECT COALESCE(count(distinct l.no_critmod), 0) as countref, COALESCE( sum(l.qt_cde) ,0) as qt_cde, m.no_marque, e.no_collection, no_classificationlien as no_classification
 FROM ligcde as l
 LEFT JOIN entcde as e USING (no_entcde)
 LEFT JOIN critmod as c USING (no_critmod)
 LEFT JOIN modele as m USING (no_modele)
 LEFT JOIN classification as cl USING(no_classification)
 WHERE c.quarantaine = 0 and e.quarantaine = 0 and not e.annulation and e.maj = 2 and c.no_saison != 32768
 GROUP BY m.no_marque, e.no_collection, cl.no_classificationlien"
            );
            // Creating the index fails if two view rows share a key. Grouping by exactly these
            // three columns keeps them unique.
            ctx.SQLExecute("CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_commande_N_Cde ON _view_showroom_commande_N_Cde(no_collection, no_marque, no_classification);");
            // Recomputes the view from current data. On reruns this is the only step that takes
            // effect, since the CREATE is skipped.
            ctx.SQLExecute("REFRESH MATERIALIZED VIEW _view_showroom_commande_N_Cde");

            // The same grouping as the order view, but it sums qt_liv from movement lines. It also
            // keeps only headers whose flag_type is below 63.
            ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_commande_N_Liv AS SELECT COALESCE( sum(l.qt_liv) ,0) as qt_liv, m.no_marque, e.no_collection, no_classificationlien as no_classification
 FROM ligmvt as l
 LEFT JOIN entmvt as e USING (no_entmvt)
 LEFT JOIN critmod as c USING (no_critmod)
 LEFT JOIN modele as m USING (no_modele)
 LEFT JOIN classification as cl USING(no_classification)
 WHERE c.quarantaine = 0 and e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63  and c.no_saison != 32768
 GROUP BY m.no_marque, e.no_collection, cl.no_classificationlien " 
            );
            ctx.SQLExecute("CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_commande_N_Liv  ON _view_showroom_commande_N_Liv(no_collection, no_marque, no_classification);");
            ctx.SQLExecute("REFRESH MATERIALIZED VIEW _view_showroom_commande_N_Liv");

            // The inner query repeats each window total on every joined row for a given critmod,
            // collection and shop. DISTINCT collapses rows that match in every column, and the
            // outer query then adds these per-critmod totals. The CASE climbs one level: for an
            // item in class 30 linked to 20, with class 20 at t_niveau 2 linked to 10, the result
            // is 10; if class 20 were at t_niveau 1, the result would be 20. Only articles with
            // stock above 0 count.
            ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_Hierarchie_stock AS SELECT sum(pastock) as pastock, sum(stock) as stock, no_magasin, no_collection, no_classification, no_marque FROM (
SELECT distinct COALESCE(SUM(a.pamp* a.stock) OVER (PARTITION BY c.no_critmod, e.no_collection, a.no_magasin), 0)  as pastock,
COALESCE(SUM(a.stock)OVER (PARTITION BY c.no_critmod, e.no_collection, a.no_magasin), 0)  as stock,
a.no_magasin, e.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END as no_classification, no_marque
FROM entmvt as e
LEFT JOIN ligmvt USING(no_entmvt)
LEFT JOIN critmod as c USING(no_critmod)
LEFT JOIN article as a USING(no_critmod)
LEFT JOIN modele as m USING(no_modele)
LEFT JOIN classification as cl USING(no_classification)
LEFT JOIN classification as cl1 on(cl1.no_classification = cl.no_classificationlien)
WHERE c.quarantaine = 0 and e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63 and c.no_saison != 32768 and a.stock > 0
) as dd
GROUP BY no_magasin, no_collection, no_classification, no_marque");
            // This key adds no_magasin, matching the four GROUP BY columns of the outer query.
            ctx.SQLExecute("CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_Hierarchie_stock ON _view_showroom_Hierarchie_stock(no_collection, no_marque, no_classification, no_magasin);");
            ctx.SQLExecute("REFRESH MATERIALIZED VIEW _view_showroom_Hierarchie_stock");

            // Receipts are summed from mvtdet rows with t_typeent 128 and a positive qt_mvt. A
            // receipt counts toward a collection only when it is dated from that collection's
            // date_debut up to, but not including, the next later date_debut. For a collection
            // starting 1 March followed by one starting 1 September, only receipts from 1 March to
            // 31 August count. When no later collection exists, the upper bound is 2100-01-01.
            ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_Hierarchie_liv AS  SELECT sum(recus) as recus, no_magasin, no_collection, no_classification, no_marque	FROM (
SELECT COALESCE(SUM(d.qt_mvt) OVER (PARTITION BY c.no_critmod, co.no_collection, a.no_magasin), 0) as recus,
a.no_magasin, co.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END as no_classification, no_marque		
FROM entmvt as e
LEFT JOIN collection as co USING(no_collection)
LEFT JOIN ligmvt USING(no_entmvt)
LEFT JOIN critmod as c USING(no_critmod)
LEFT JOIN article as a USING(no_critmod)
LEFT JOIN modele as m USING(no_modele) 
LEFT JOIN classification as cl USING(no_classification)
LEFT JOIN classification as cl1 on(cl1.no_classification = cl.no_classificationlien)
LEFT JOIN mvtdet as d USING(no_article)
LEFT JOIN mvtlig as lm USING(no_mvtlig)
LEFT JOIN mvtmagasin as mm USING(no_mvtmagasin)
WHERE d.t_typeent = 128 and c.quarantaine = 0 and e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63 and not mm.annulation and mm.maj > 1 and d.qt_mvt > 0 and 
t_datevaleur >= co.date_debut and t_datevaleur < COALESCE((SELECT date_debut FROM collection as c1 WHERE c1.date_debut > co.date_debut order by date_debut limit 1 ), '2100-01-01'::date)	and c.no_saison != 32768		 
) as dd
GROUP BY no_magasin, no_collection, no_classification, no_marque");
            ctx.SQLExecute("CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_Hierarchie_liv ON _view_showroom_Hierarchie_liv(no_collection, no_marque, no_classification, no_magasin);");
            ctx.SQLExecute("REFRESH MATERIALIZED VIEW _view_showroom_Hierarchie_liv");


            // pavte adds qt_vte times pamp for each sale line. The date filter includes both
            // analysedatedebut and analysedatefin. This view does not wrap its sums in COALESCE,
            // so a group can hold NULL.
            ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_Hierarchie_vte AS SELECT SUM(qt_vte) as qt_vte, SUM(pavte) as pavte, no_magasin, no_collection, no_classification, no_marque FROM (
SELECT SUM(d.qt_vte) OVER (PARTITION BY c.no_critmod, co.no_collection, a.no_magasin) as qt_vte, SUM(d.qt_vte * d.pamp) OVER (PARTITION BY c.no_critmod, co.no_collection, a.no_magasin) as pavte,  
a.no_magasin, co.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END as no_classification, no_marque		
FROM entmvt as e
LEFT JOIN collection as co USING(no_collection)
LEFT JOIN ligmvt USING(no_entmvt)
LEFT JOIN critmod as c USING(no_critmod)
LEFT JOIN article as a USING(no_critmod)
LEFT JOIN modele as m USING(no_modele) 
LEFT JOIN classification as cl USING(no_classification)
LEFT JOIN classification as cl1 on(cl1.no_classification = cl.no_classificationlien)
LEFT JOIN detvte as d ON(d.no_article = a.no_article)
WHERE c.quarantaine = 0 and e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63  
and date_vte >= co.analysedatedebut and  date_vte <= co.analysedatefin and c.no_saison != 32768	 		 
) as ff
GROUP BY no_magasin, no_collection, no_classification, no_marque");
            ctx.SQLExecute("CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_Hierarchie_vte ON _view_showroom_Hierarchie_vte(no_collection, no_marque, no_classification, no_magasin);");
            // Being the last refresh, this view is brought up to date only after the four views
            // before it have been rebuilt.
            ctx.SQLExecute("REFRESH MATERIALIZED VIEW _view_showroom_Hierarchie_vte");
        }
    }
}
