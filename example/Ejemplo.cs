// Hace la parte del cliente Kactus: Ejemplo.exe <host> <puerto> <usuario> <clave> <sql>
using System;
using KNmRelccBD;

/// <summary>
/// Takes host, port, user, password and one SQL text from the command line, in that order. It logs
/// in first, then prints the server date and the SQL result or its error.
/// </summary>
class Ejemplo
{
    static int Main(string[] args)
    {
        var relcc = new KNmRelcc();
        relcc.Set_Appserver(args[0], args[1]);
        object datos;
        string error;
        // A result of 1 means the login failed. The message arrives in error, and the program
        // exits with code 1 without calling Dispose.
        if (relcc.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error) == 1)
        {
            Console.WriteLine(error);
            return 1;
        }
        Console.WriteLine(relcc.BuscarFechaServidor());
        if (relcc.EjecutarSQL(new object[] { args[4] }, out datos, out error) == 0)
            Console.WriteLine(string.Join(" ", (object[])datos));
        else
            Console.WriteLine(error);
        relcc.Dispose();
        // Exit code 0 comes back even when EjecutarSQL reported an error. Only a failed login
        // gives 1.
        return 0;
    }
}
