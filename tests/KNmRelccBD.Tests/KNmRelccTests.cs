/*
 * Runs the client against the stub server, hosted in this same process on a free loopback port.
 * The tables share one static in-memory SQLite database across all tests, so each test creates its
 * own table or filters by its own values. Server faults and timeouts reach the test as
 * COMException. Acortar shortens a client's timeout, and Reiniciar restarts the host to check how
 * the client recovers.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using KNmRelccBD;
using Xunit;

// Cada prueba pasa por KNmRelcc como el cliente Kactus, contra el servidor sustituto.
public class KNmRelccTests
{
    /// <summary>
    /// Field initializers run in textual order, so puerto is set before host uses it. If the two
    /// lines were swapped, the server would start on port 0.
    /// </summary>
    static readonly int puerto = PuertoLibre();
    static ServiceHost host = KNmRelccWCF.Iniciar(puerto);

    /// <summary>
    /// Binding to port 0 lets the operating system pick an unused port. The listener is stopped at
    /// once so that the server can bind that port.
    /// </summary>
    static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>
    /// Opens a fresh client and logs in with a non-empty user and password. The stub echoes the
    /// user name back in datos.
    /// </summary>
    static KNmRelcc Conectar()
    {
        var relcc = new KNmRelcc();
        relcc.Set_Appserver("localhost", puerto.ToString());
        object datos;
        string error;
        Assert.Equal(0, relcc.ProgramLogin(new object[] { "ana", "secreto" }, out datos, out error));
        Assert.Equal(new object[] { "ana" }, datos);
        return relcc;
    }

    static object[] Sql(KNmRelcc relcc, string sql)
    {
        object datos;
        string error;
        Assert.Equal(0, relcc.EjecutarSQL(new object[] { sql }, out datos, out error));
        return (object[])datos;
    }

    /// <summary>
    /// An empty sql makes the server read the whole provider table. Count becomes a SQLite LIMIT:
    /// -1 means no limit, so all rows come back, while 2 returns two of the three rows.
    /// </summary>
    static string Leer(KNmRelcc relcc, string provider, int count, object parametros, out int recs, string sql = "")
    {
        object owner = null;
        return (string)relcc.AS_GetRecords(provider, count, out recs, 0, sql, ref parametros, ref owner);
    }

    // Una consulta que tarda unos segundos en el servidor, y un canal que deja de esperar a los 500 ms.
    const string Lenta = "select count(*) from (with recursive c(x) as (select 1 union all select x + 1 from c where x < 6000000) select x from c)";

    /// <summary>
    /// Reads the private instance field named com by reflection. If that field is renamed, GetValue
    /// is called on null and every test that uses Acortar fails.
    /// </summary>
    static void Acortar(KNmRelcc relcc)
    {
        var canal = (IContextChannel)typeof(KNmRelcc).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(relcc);
        canal.OperationTimeout = TimeSpan.FromMilliseconds(500);
    }

    [Fact]
    public void Login()
    {
        var relcc = Conectar();
        object datos;
        string error;
        Assert.Equal(1, relcc.ProgramLogin(new object[] { "ana", "" }, out datos, out error));
        Assert.Equal("Usuario o clave vacíos", error);
    }

    [Fact]
    public void Lectura()
    {
        var relcc = Conectar();
        Sql(relcc, "create table r(id integer primary key, nombre); insert into r values (1, 'uno'), (2, 'dos'), (3, 'tres')");
        int recs;
        Assert.Contains("tres", Leer(relcc, "r", -1, DBNull.Value, out recs));
        Assert.Equal(3, recs);
        Leer(relcc, "r", 2, DBNull.Value, out recs);
        Assert.Equal(2, recs);
        // The value "2" is bound to the '?' and the server stores it as this provider's params.
        // That is why AS_GetParams on the next lines returns "2".
        Assert.Contains("dos", Leer(relcc, "r", -1, new object[] { "2" }, out recs, "select * from r where id = ?"));
        Assert.Equal(1, recs);
        object owner = null;
        Assert.Equal("2", relcc.AS_GetParams("r", ref owner));
        // Only rows whose first column equals the key come back, so the row with id 2 is present
        // and the row with id 1 is not.
        var fila = (string)relcc.AS_RowRequest("r", 2, 0, ref owner);
        Assert.Contains("dos", fila);
        Assert.DoesNotContain("uno", fila);
        // DBNull counts all three rows, while a key of "3" counts one.
        Assert.Equal(3, relcc.AS_DataRequest("r", DBNull.Value));
        Assert.Equal(1, relcc.AS_DataRequest("r", new object[] { "3" }));
        Assert.Contains("r", ((string)relcc.AS_GetProviderNames()).Split(','));
    }

    [Fact]
    public void Escritura()
    {
        var relcc = Conectar();
        Sql(relcc, "create table w(id integer primary key, nombre); insert into w values (1, 'uno')");
        int recs, errores;
        var ds = new DataSet();
        ds.ReadXml(new StringReader(Leer(relcc, "w", -1, DBNull.Value, out recs)));
        // Accepting the loaded rows makes the DiffGram carry only the later edits: one modified
        // row and one added row.
        ds.AcceptChanges();
        var tabla = ds.Tables["w"];
        tabla.Rows[0]["nombre"] = "UNO";
        tabla.Rows.Add("2", "dos");
        object owner = null;
        // With no errors the server returns null, which the client hands back as DBNull.Value.
        Assert.Equal(DBNull.Value, relcc.AS_ApplyUpdates("w", Delta(ds), 0, out errores, ref owner));
        Assert.Equal(0, errores);
        // SQLite returns its integers as long, hence 1L and 2L.
        Assert.Equal(new object[] { 1L, "UNO", 2L, "dos" }, Sql(relcc, "select * from w"));
        ds.AcceptChanges();
        // The key 1 already exists, so the insert fails. The server keeps going and reports one
        // error instead of throwing.
        tabla.Rows.Add("1", "otro");
        Assert.NotEqual(DBNull.Value, relcc.AS_ApplyUpdates("w", Delta(ds), 0, out errores, ref owner));
        Assert.Equal(1, errores);
        object p = "DOS";
        relcc.AS_Execute("w", "update w set nombre = ? where id = 2", ref p, ref owner);
        Assert.Contains("DOS", Leer(relcc, "w", -1, DBNull.Value, out recs));
        // Drops the rejected row 1 so that the next delta only adds row 3.
        ds.RejectChanges();
        tabla.Rows.Add("3", "tres");
        var otra = Conectar();
        // A second session runs the slow query, which holds the server's database lock. The 500 ms
        // sleep gives it time to take the lock before the update waits on it and times out.
        var lenta = Task.Factory.StartNew(() => Sql(otra, Lenta), TaskCreationOptions.LongRunning);
        Thread.Sleep(500);
        Acortar(relcc);
        Assert.Throws<COMException>(() => relcc.AS_ApplyUpdates("w", Delta(ds), 0, out errores, ref owner));
        // Waits for the slow query to end before the test finishes, because it still holds the
        // shared database.
        lenta.Wait();
    }

    static string Delta(DataSet ds)
    {
        var sw = new StringWriter();
        ds.WriteXml(sw, XmlWriteMode.DiffGram);
        return sw.ToString();
    }

    [Fact]
    public void Generic()
    {
        object datos;
        // Called with DBNull, Generic is expected to count one value and return it as an empty
        // string.
        Assert.Equal(1, Conectar().Generic(DBNull.Value, out datos));
        Assert.Equal(new object[] { "" }, datos);
    }

    [Fact]
    public void FechaServidor()
    {
        Assert.InRange(Conectar().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void EmpresaYSalidas()
    {
        var relcc = Conectar();
        relcc.AsignaEmpresa(new object[] { "E01" });
        relcc.ActualizarSalidas("NM001");
        // The salidas table is shared, so the row is filtered by the program code used only here.
        Assert.Equal(new object[] { "NM001", "ana", "E01" }, Sql(relcc, "select * from salidas where programa = 'NM001'"));
    }

    [Fact]
    public void PathProgramas()
    {
        var relcc = Conectar();
        Sql(relcc, "insert into programas values ('P1', '/kactus/p1')");
        object datos;
        relcc.BuscarPathProgramaArreglo(new object[] { "P1", "NO" }, "", "", "ana", out datos);
        // An unknown program code yields an empty path.
        Assert.Equal(new object[] { "/kactus/p1", "" }, datos);
    }

    [Fact]
    public void GenerarRMT()
    {
        var relcc = Conectar();
        int n = relcc.GenerarRMT(new object[] { "a", "b" });
        // The count covers the whole shared rmt table, so the check is relative to the first
        // result.
        Assert.Equal(n + 1, relcc.GenerarRMT(new object[] { "c" }));
    }

    [Fact]
    public void EjecutarSQL()
    {
        var relcc = Conectar();
        Assert.Equal(new object[] { 7L, "siete", null }, Sql(relcc, "select 7, 'siete', null"));
        object datos;
        string error;
        Assert.Equal(1, relcc.EjecutarSQL(new object[] { "selec 1" }, out datos, out error));
        Assert.Contains("syntax error", error);
        Sql(relcc, "create table unica(x)");
        Acortar(relcc);
        // The client times out during the slow query, but the insert has already run. The count of
        // 1 on the next line shows it was done exactly once.
        Assert.Throws<COMException>(() => Sql(relcc, "insert into unica values (1); " + Lenta));
        Assert.Equal(new object[] { 1L }, Sql(relcc, "select count(*) from unica"));
    }

    /// <summary>
    /// Reopens on the same port with a new service instance. Session state is gone, but the static
    /// database survives, so tables such as rec still exist.
    /// </summary>
    static void Reiniciar()
    {
        host.Close();
        host = KNmRelccWCF.Iniciar(puerto);
    }

    [Fact]
    public void Recuperacion()
    {
        var relcc = Conectar();
        Sql(relcc, "create table rec(x)");
        int recs;
        Reiniciar();
        // The read succeeds right after a restart without a new login by the test.
        Leer(relcc, "rec", -1, DBNull.Value, out recs);
        Assert.Equal(0, recs);
        Reiniciar();
        // El WCF de Mono da TimeoutException por la conexión caída: no se reenvía, pero queda reconectado.
        Assert.Throws<COMException>(() => Sql(relcc, "select 1"));
        Assert.Equal(new object[] { 1L }, Sql(relcc, "select 1"));
        object datos;
        string error;
        // This login fails. After the restart, the client's reconnection is expected to fail with
        // this same message.
        relcc.ProgramLogin(new object[] { "ana", "" }, out datos, out error);
        Reiniciar();
        var e = Assert.Throws<COMException>(() => Sql(relcc, "select 1"));
        Assert.Equal("Usuario o clave vacíos", e.Message);
    }

    [Fact]
    public void SesionNoIniciada()
    {
        var relcc = new KNmRelcc();
        relcc.Set_Appserver("localhost", puerto.ToString());
        object datos;
        // Without ProgramLogin the server rejects the call with its fault text, which reaches the
        // caller inside the COMException message.
        Assert.Contains("Sesión no iniciada", Assert.Throws<COMException>(() => relcc.Generic(DBNull.Value, out datos)).Message);
    }

    [Fact]
    public void Dispose()
    {
        var relcc = Conectar();
        relcc.Dispose();
        // After Dispose, any call, even one that needs no session, is expected to throw.
        Assert.Throws<COMException>(() => relcc.BuscarFechaServidor());
    }
}
