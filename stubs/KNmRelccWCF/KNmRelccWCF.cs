// Stand-in for the Kactus application server: hosts IKNmRelccWCF over net.tcp and answers
// each call from its input, on one in-memory SQLite database. Not the real server.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using Mono.Data.Sqlite;
using KNmRelccBD.ServiceReference;

// El WCF de Mono solo envía al cliente el texto de FaultException con IncludeExceptionDetailInFaults.
[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
public class KNmRelccWCF : IKNmRelccWCF
{
    static readonly SqliteConnection db = Abrir();
    string usuario, empresa;
    readonly Dictionary<string, string> parametros = new Dictionary<string, string>();

    static SqliteConnection Abrir()
    {
        var c = new SqliteConnection("Data Source=:memory:");
        c.Open();
        new SqliteCommand("create table salidas(programa, usuario, empresa); create table programas(codigo, path); create table rmt(datos)", c).ExecuteNonQuery();
        return c;
    }

    public static ServiceHost Iniciar(int puerto)
    {
        var host = new ServiceHost(typeof(KNmRelccWCF));
        host.AddServiceEndpoint(typeof(IKNmRelccWCF), new NetTcpBinding(), "net.tcp://localhost:" + puerto + "/IKNmRelccWCF");
        // Mono admite por omisión solo 10 sesiones a la vez; .NET Framework, 100 por procesador.
        host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentSessions = 100 * Environment.ProcessorCount });
        host.Open();
        return host;
    }

    static void Main(string[] args)
    {
        int puerto = args.Length > 0 ? int.Parse(args[0]) : 8523;
        Iniciar(puerto);
        Console.WriteLine("KNmRelccWCF escuchando en net.tcp://localhost:" + puerto + "/IKNmRelccWCF");
        Thread.Sleep(Timeout.Infinite);
    }

    void Sesion()
    {
        if (usuario == null) throw new FaultException("Sesión no iniciada");
    }

    // Los valores no vacíos de Params, que se enlazan en orden a los '?' del comando y quedan como params del provider.
    object[] Valores(string provider, object p)
    {
        var valores = (p as object[] ?? new[] { p }).Where(v => v != null && !(v is DBNull) && !"".Equals(v)).ToArray();
        parametros[provider] = string.Join(",", valores);
        return valores;
    }

    static SqliteCommand Comando(string sql, params object[] valores)
    {
        var cmd = new SqliteCommand(sql, db);
        foreach (var v in valores) cmd.Parameters.Add(new SqliteParameter { Value = v });
        return cmd;
    }

    static DataSet Paquete(string provider, SqliteCommand cmd)
    {
        var ds = new DataSet("DATAPACKET");
        new SqliteDataAdapter(cmd).Fill(ds, provider);
        return ds;
    }

    // Las filas del provider cuya primera columna vale clave; todas cuando clave es "".
    static DataSet Filas(string provider, object clave)
    {
        var ds = Paquete(provider, Comando("select * from " + provider));
        foreach (var r in ds.Tables[0].Rows.Cast<DataRow>().ToList())
            if (!"".Equals(clave) && Convert.ToString(r[0]) != Convert.ToString(clave)) r.Delete();
        ds.AcceptChanges();
        return ds;
    }

    public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
    {
        pDataOUT = null;
        pStError = null;
        if (pDataIN == null || pDataIN.Length < 2 || Convert.ToString(pDataIN[0]) == "" || Convert.ToString(pDataIN[1]) == "")
        {
            pStError = "Usuario o clave vacíos";
            return 1;
        }
        usuario = Convert.ToString(pDataIN[0]);
        pDataOUT = new object[] { usuario };
        return 0;
    }

    public int Generic(object[] pDataIN, out object[] pDataOUT)
    {
        Sesion();
        pDataOUT = pDataIN;
        return pDataIN.Length;
    }

    public DateTime BuscarFechaServidor()
    {
        return DateTime.Now;
    }

    public void AsignaEmpresa(object[] pDataIN)
    {
        Sesion();
        empresa = Convert.ToString(pDataIN[0]);
    }

    public void ActualizarSalidas(string pStCodProg)
    {
        Sesion();
        lock (db) Comando("insert into salidas values (?, ?, ?)", pStCodProg, usuario, empresa).ExecuteNonQuery();
    }

    public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
    {
        Sesion();
        lock (db) pDataOUT = pArrPrograma.Select(p => (object)Convert.ToString(Comando("select path from programas where codigo = ?", p).ExecuteScalar())).ToArray();
    }

    public int GenerarRMT(object[] pDataIN)
    {
        Sesion();
        lock (db)
        {
            Comando("insert into rmt values (?)", string.Join(";", pDataIN)).ExecuteNonQuery();
            return Convert.ToInt32(Comando("select count(*) from rmt").ExecuteScalar());
        }
    }

    public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
    {
        Sesion();
        pDataOUT = new object[0];
        pStError = null;
        try
        {
            lock (db)
                using (var r = Comando((string)pDataIN[0]).ExecuteReader())
                {
                    var valores = new List<object>();
                    while (r.Read())
                        for (int i = 0; i < r.FieldCount; i++) valores.Add(r.IsDBNull(i) ? null : r.GetValue(i));
                    pDataOUT = r.FieldCount > 0 ? valores.ToArray() : new object[] { r.RecordsAffected };
                }
            return 0;
        }
        catch (SqliteException e)
        {
            pStError = e.Message;
            return 1;
        }
    }

    public object AS_GetProviderNames()
    {
        Sesion();
        lock (db) return string.Join(",", Paquete("t", Comando("select name from sqlite_master where type = 'table'")).Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));
    }

    public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
    {
        Sesion();
        var sql = CommandText == "" ? "select * from " + ProviderName : CommandText;
        lock (db)
        {
            var ds = Paquete(ProviderName, Comando("select * from (" + sql + ") limit " + Count, Valores(ProviderName, Params)));
            RecsOut = ds.Tables[0].Rows.Count;
            return ds.GetXml();
        }
    }

    public object AS_GetParams(string ProviderName, ref object OwnerData)
    {
        Sesion();
        string p;
        return parametros.TryGetValue(ProviderName, out p) ? p : "";
    }

    public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
    {
        Sesion();
        lock (db) return Filas(ProviderName, Row).GetXml();
    }

    public object AS_DataRequest(string ProviderName, object[] Data)
    {
        Sesion();
        lock (db) return Filas(ProviderName, Data[0]).Tables[0].Rows.Count;
    }

    public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
    {
        Sesion();
        lock (db)
        {
            var ds = new DataSet("DATAPACKET") { EnforceConstraints = false };
            var adaptador = new SqliteDataAdapter(Comando("select * from " + ProviderName)) { ContinueUpdateOnError = true };
            new SqliteCommandBuilder(adaptador);
            adaptador.FillSchema(ds, SchemaType.Source, ProviderName);
            // El lector de DiffGram de Mono no termina con columnas object (sin tipo en SQLite): se leen como texto.
            foreach (DataColumn c in ds.Tables[0].Columns)
                if (c.DataType == typeof(object)) c.DataType = typeof(string);
            ds.ReadXml(new StringReader((string)Delta), XmlReadMode.DiffGram);
            adaptador.Update(ds, ProviderName);
            var errores = ds.Tables[0].GetErrors();
            ErrorCount = errores.Length;
            return errores.Length == 0 ? null : string.Join("\n", errores.Select(r => r.RowError));
        }
    }

    public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
    {
        Sesion();
        lock (db) Comando(CommandText, Valores(ProviderName, Params)).ExecuteNonQuery();
    }
}
