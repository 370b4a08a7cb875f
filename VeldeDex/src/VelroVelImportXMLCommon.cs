/*
 * Moves data between SQL Server and XML files in a folder. Import's constructor reads Articoli.xml
 * and, on one open connection, replaces each article, its extra data for one group and,
 * optionally, its variants. Export writes the chosen orders with their lines to a timestamped
 * file, then flags them as exported. Export reuses Import.Execute for its updates. Each statement
 * runs without a transaction, so an error partway leaves the earlier rows already written.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace VelroVelImportXMLCommon
{
    /// <summary>
    /// Imports Articoli.xml from the folder when constructed: each Articolo replaces its row in
    /// Articoli, its Dato elements its rows in DatiUlteriori for the group, and, with variants on,
    /// its Variante elements its rows in Varianti. A missing or malformed file throws.
    /// </summary>
    public class Import
    {
        public Import(string connectionString, string folder, bool gestioneVarianti, string idGruppoDatiUlteriori)
        {
            // The file is loaded before any connection opens, so a missing or malformed file
            // throws before the database is touched.
            XDocument doc = XDocument.Load(Path.Combine(folder, "Articoli.xml"));

            using (SqlConnection cn = new SqlConnection(connectionString))
            {
                cn.Open();
                foreach (XElement articolo in doc.Root.Elements("Articolo"))
                {
                    // A missing attribute casts to null, which Execute sends as SQL NULL.
                    string codice = (string)articolo.Attribute("Codice");
                    // Delete and insert run in one batch, so the article is replaced. If the file
                    // repeats a Codice, the last occurrence wins.
                    Execute(cn, "DELETE FROM Articoli WHERE Codice = @Codice; INSERT INTO Articoli (Codice, Descrizione, Prezzo) VALUES (@Codice, @Descrizione, @Prezzo)",
                        "@Codice", codice, "@Descrizione", (string)articolo.Attribute("Descrizione"), "@Prezzo", (string)articolo.Attribute("Prezzo"));

                    if (gestioneVarianti)
                    {
                        // With variants off, existing Varianti rows for the article are left as
                        // they were.
                        Execute(cn, "DELETE FROM Varianti WHERE CodiceArticolo = @CodiceArticolo", "@CodiceArticolo", codice);
                        foreach (XElement variante in articolo.Elements("Variante"))
                        {
                            Execute(cn, "INSERT INTO Varianti (CodiceArticolo, Codice, Descrizione) VALUES (@CodiceArticolo, @Codice, @Descrizione)",
                                "@CodiceArticolo", codice, "@Codice", (string)variante.Attribute("Codice"), "@Descrizione", (string)variante.Attribute("Descrizione"));
                        }
                    }

                    // Only this group's rows are replaced. An article with no Dato elements ends
                    // with none in the group, while other groups' rows stay.
                    Execute(cn, "DELETE FROM DatiUlteriori WHERE CodiceArticolo = @CodiceArticolo AND IDGruppo = @IDGruppo",
                        "@CodiceArticolo", codice, "@IDGruppo", idGruppoDatiUlteriori);
                    foreach (XElement dato in articolo.Elements("Dato"))
                    {
                        Execute(cn, "INSERT INTO DatiUlteriori (CodiceArticolo, IDGruppo, Nome, Valore) VALUES (@CodiceArticolo, @IDGruppo, @Nome, @Valore)",
                            "@CodiceArticolo", codice, "@IDGruppo", idGruppoDatiUlteriori, "@Nome", (string)dato.Attribute("Nome"), "@Valore", (string)dato.Attribute("Valore"));
                    }
                }
            }
        }

        /// <summary>Runs a command whose parameters are given as name, value pairs.</summary>
        internal static void Execute(SqlConnection cn, string sql, params object[] parameters)
        {
            using (SqlCommand cmd = new SqlCommand(sql, cn))
            {
                // Parameters come in name, value pairs; an odd count makes parameters[i + 1] throw
                // IndexOutOfRangeException.
                for (int i = 0; i < parameters.Length; i += 2)
                {
                    // A null value is sent as DBNull so the parameter goes as SQL NULL.
                    cmd.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
                }
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Writes orders with their lines to Ordini_yyyyMMddHHmmss.xml and marks them exported.
    /// </summary>
    public static class Export
    {
        /// <summary>
        /// Exports every order not yet exported, or only the given one when idOrdine is not null;
        /// writes no file when there is nothing to export.
        /// </summary>
        public static void ExportOrder(string connectionString, string folder, int? idOrdine)
        {
            using (SqlConnection cn = new SqlConnection(connectionString))
            {
                cn.Open();
                DataTable ordini = idOrdine == null
                    ? Query(cn, "SELECT * FROM Ordini WHERE Esportato = 0", null)
                    : Query(cn, "SELECT * FROM Ordini WHERE ID = @ID", idOrdine);
                if (ordini.Rows.Count == 0)
                    return;

                XElement root = new XElement("Ordini");
                foreach (DataRow ordine in ordini.Rows)
                {
                    XElement element = Element("Ordine", ordine);
                    // One query per order fetches its lines.
                    foreach (DataRow riga in Query(cn, "SELECT * FROM OrdiniRighe WHERE IDOrdine = @ID", ordine["ID"]).Rows)
                    {
                        element.Add(Element("Riga", riga));
                    }
                    root.Add(element);
                }
                // The name carries local time to the second, so two exports into the same folder
                // within one second share a name and the second Save replaces the first file.
                root.Save(Path.Combine(folder, "Ordini_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml"));

                // Orders are flagged only after Save succeeds; a failed write leaves them pending
                // for the next run.
                foreach (DataRow ordine in ordini.Rows)
                {
                    Import.Execute(cn, "UPDATE Ordini SET Esportato = 1 WHERE ID = @ID", "@ID", ordine["ID"]);
                }
            }
        }

        private static DataTable Query(SqlConnection cn, string sql, object id)
        {
            DataTable result = new DataTable();
            using (SqlCommand cmd = new SqlCommand(sql, cn))
            {
                if (id != null)
                    cmd.Parameters.AddWithValue("@ID", id);
                new SqlDataAdapter(cmd).Fill(result);
            }
            return result;
        }

        /// <summary>
        /// Each column except Esportato becomes one attribute, in the table's column order.
        /// </summary>
        private static XElement Element(string name, DataRow row)
        {
            return new XElement(name, row.Table.Columns.Cast<DataColumn>()
                .Where(c => c.ColumnName != "Esportato")
                .Select(c => new XAttribute(c.ColumnName, row[c])));
        }
    }
}
