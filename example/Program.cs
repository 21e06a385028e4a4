using MilaLia.Core;
using MilaLia.Core.Shared;
using System;
using System.Data;

namespace MilaLia.Core.Example
{
    /// <summary>
    /// Finds the Regular database by its marker table, then works in it through SQL's templates.
    /// Run against a fresh SQL Server stand-in (see README).
    /// </summary>
    static class Program
    {
        static void Main()
        {
            var server = "127.0.0.1," + (Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "1433");
            // Written through a raw connection string because no item is mapped yet; the search
            // below needs this table to find Escola.
            SQL.X($"Data Source={server}; Database=Escola; User Id=u; Password=p;", "create table _NomeBdRegular (id int)", SQL.EmptyParam);

            SQL.FindConnectionStringsIn(server, "Escola");
            Console.WriteLine("Regular: " + SQL.GetConnectionString(BdItem.Regular));

            SQL.X(BdItem.Regular, "create table Alunos (id int identity(1,1) primary key, nome varchar(50))", SQL.EmptyParam);
            Console.WriteLine("I: " + SQL.I(BdItem.Regular, "insert into Alunos (nome) values (@nome)", new[] { SQL.Parameter("@nome", "Ana") }));
            Console.WriteLine("I: " + SQL.I(BdItem.Regular, "insert into Alunos (nome) values (@nome)", new[] { SQL.Parameter("@nome", "Rui") }));

            foreach (DataRow row in SQL.Q(BdItem.Regular, "select id, nome from Alunos order by id").Rows)
                Console.WriteLine("Q: " + row["id"] + " " + row["nome"]);
            Console.WriteLine("S: " + SQL.S<int>(BdItem.Regular, "select count(*) from Alunos", SQL.EmptyParam));
            Console.WriteLine("GetBdName: " + SQL.GetBdName(BdItem.Regular) + ", GetServerName: " + SQL.GetServerName(BdItem.Regular));

            try
            {
                SQL.I(BdItem.Regular, "update Alunos set nome = 'Eva'", new[] { SQL.EmptyParam });
            }
            catch (ArgumentException e)
            {
                Console.WriteLine("I refused: " + e.Message);
            }
        }
    }
}
