using MilaLia.Core;
using MilaLia.Core.Shared;
using System;
using System.Data.SqlClient;
using Xunit;

namespace MilaLia.Core.Tests
{
    /// <summary>
    /// Runs against the SQL Server stand-in started by run-tests.sh. SQL keeps static state, so the
    /// tests stay in one class (run one at a time) and each uses its own tables and items.
    /// </summary>
    public class SQLTests
    {
        static readonly string Server = "127.0.0.1," + (Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "1433");
        /// <summary>
        /// Port 1 on loopback, which the tests take as unreachable: CanConnectTo(Dead) must be
        /// false.
        /// </summary>
        static readonly string Dead = "Data Source=127.0.0.1,1; Database=jobs; User Id=u; Password=p;";

        static string Cnn(string database) => $"Data Source={Server}; Database={database}; User Id=u; Password=p;";

        [Fact]
        public void FindConnectionStringsIn_GivesItemsByMarkerTable_LaterNameWins_MasterByName()
        {
            SQL.X(Cnn("finda"), "create table _NomeBdRegular (id int)", SQL.EmptyParam);
            SQL.X(Cnn("findb"), "create table _NomeBdRegular (id int); create table _NomeBdPessoal (id int)", SQL.EmptyParam);

            // Both databases hold _NomeBdRegular and findb comes later, so Regular and Pessoal are
            // both expected to resolve to findb; master carries no marker and is expected to match
            // by name alone.
            SQL.FindConnectionStringsIn(Server, "finda", "findb", "master");

            Assert.Equal("findb", SQL.GetBdName(BdItem.Regular));
            Assert.Equal("findb", SQL.GetBdName(BdItem.Pessoal));
            Assert.Equal("master", SQL.GetBdName(BdItem.master));
            Assert.True(SQL.CanConnectTo(BdItem.Regular));
        }

        [Fact]
        public void AutoAssignConnections_NormalizesPicksMaster_OneItemPerConnection_SkipsDead()
        {
            SQL.X(Cnn("autoa"), "create table _NomeBdIdent (id int); create table _NomeBdMisi (id int)", SQL.EmptyParam);
            SQL.X(Cnn("autob"), "create table _NomeBdIdent (id int); create table _NomeBdMisi (id int)", SQL.EmptyParam);
            SQL.X(Cnn("master"), "create table _NomeBdCorreio (id int)", SQL.EmptyParam);

            // Mixes a dead string, a master string with doubled spaces, autoa twice (the second
            // padded and upper-cased), autob and an empty string, covering normalizing, skipping
            // and duplicates at once.
            SQL.AutoAssignConnections(new[] { Dead, $"Data Source={Server};  Database=Master;  User Id=u; Password=P;", Cnn("autoa"), " " + Cnn("AutoA").ToUpper(), Cnn("autob"), "" });

            var normalized = "Data Source=" + Server + ";Database={0};User Id=u;Password=p;";
            // The master string is expected to lose only the spaces after each ';', keeping Master
            // and P as given; the other items get the normalized form.
            Assert.Equal($"Data Source={Server};Database=Master;User Id=u;Password=P;", SQL.GetConnectionString(BdItem.master));
            Assert.Equal(string.Format(normalized, "autoa"), SQL.GetConnectionString(BdItem.Ident));
            // autoa and autob both hold the Ident and MISI markers; with one item per connection,
            // autoa is expected to take Ident and autob MISI, so the upper-cased copy of autoa
            // adds nothing.
            Assert.Equal(string.Format(normalized, "autob"), SQL.GetConnectionString(BdItem.MISI));
            // Correio's marker sits in master, yet the item is expected to stay empty, so the
            // master connection serves only BdItem.master.
            Assert.Equal("", SQL.GetConnectionString(BdItem.Correio));
        }

        [Fact]
        public void GetBdName_And_GetServerName_ReadByPosition()
        {
            Assert.Equal("Alunos", SQL.GetBdName(@"Data Source=SRV\SQLEXPRESS; Database=Alunos; Integrated Security=true;"));
            Assert.Equal("SRV", SQL.GetServerName(@"Data Source=SRV\SQLEXPRESS; Database=Alunos; Integrated Security=true;"));
            Assert.Equal("127.0.0.1", SQL.GetServerName("Data Source=.; Database=Alunos;"));
            Assert.Equal("", SQL.GetBdName("Data Source=SRV"));
            Assert.Equal("", SQL.GetServerName("SRV"));

            SQL.SetConnectionString(BdItem.FSE, Cnn("names"));
            Assert.Equal("names", SQL.GetBdName(BdItem.FSE));
            Assert.Equal(Server, SQL.GetServerName(BdItem.FSE));
        }

        [Fact]
        public void ConnectionMap_CanConnectTo_AndClearPools()
        {
            Assert.Equal("", SQL.GetConnectionString(BdItem.CIBE));
            Assert.False(SQL.CanConnectTo(BdItem.CIBE));
            Assert.False(SQL.CanConnectTo(Dead));
            Assert.True(SQL.CanConnectTo($"User Id=u; Password=p; Database=pools; Data Source={Server}"));

            SQL.SetConnectionString(BdItem.EFA, Cnn("pools"));
            SQL.SetConnectionString(BdItem.FormModular, Dead);
            Assert.True(SQL.CanConnectTo(BdItem.EFA));

            // ClearPool on CIBE, which has no connection string, is expected not to throw, and EFA
            // must still answer after ClearAllPools; the count of 0 relies on pools holding no
            // tables.
            SQL.ClearPool(BdItem.CIBE);
            SQL.ClearAllPools();
            Assert.Equal(0, SQL.S<int>(BdItem.EFA, "select count(*) from sysobjects where type = 'U'", SQL.EmptyParam));
        }

        [Fact]
        public void Parameter_TypesRoundTrip()
        {
            var cnn = Cnn("jobs");
            SQL.X(cnn, "create table Tipos (i int, b bit, d decimal(10,2), f float, bin varbinary(10), dt datetime, s varchar(20), n varchar(20))", SQL.EmptyParam);
            var when = new DateTime(2026, 12, 23, 10, 30, 15);

            SQL.X(cnn, "insert into Tipos values (@i, @b, @d, @f, @bin, @dt, @s, @n)", SQL.Parameter("@i", 42),
                SQL.Parameter("@b", true), SQL.Parameter("@d", 12.34m), SQL.Parameter("@f", 1.5), SQL.Parameter("@bin", new byte[] { 1, 2, 3 }),
                SQL.Parameter("@dt", when), SQL.Parameter("@s", "olá"), SQL.Parameter<string>("@n", null));

            var row = SQL.Q(cnn, "select * from Tipos").Rows[0];
            // Each value is expected back with its CLR type, and the null string comes back as
            // DBNull.Value. The time survives exactly because 10:30:15 is 37815 s, or 11,344,500
            // ticks of 1/300 s.
            Assert.Equal(new object[] { 42, true, 12.34m, 1.5, new byte[] { 1, 2, 3 }, when, "olá", DBNull.Value }, row.ItemArray);
        }

        [Fact]
        public void I_ReturnsNewIdentity_AndRejectsTextWithoutInsert()
        {
            SQL.SetConnectionString(BdItem.Recorrente, Cnn("jobs"));
            SQL.X(BdItem.Recorrente, "create table Inscritos (id int identity(1,1) primary key, nome varchar(50))", SQL.EmptyParam);

            Assert.Equal(1, SQL.I(BdItem.Recorrente, "insert into Inscritos (nome) values (@nome)", new[] { SQL.Parameter("@nome", "Ana") }));
            // Upper-case INSERT and a null name are expected to work too, giving the next
            // identity, 2.
            Assert.Equal(2, SQL.I(BdItem.Recorrente, "INSERT into Inscritos (nome) values (@nome)", new[] { SQL.Parameter<string>("@nome", null) }));
            Assert.Throws<ArgumentException>(() => SQL.I(BdItem.Recorrente, "update Inscritos set nome = 'x'", new[] { SQL.EmptyParam }));
        }

        [Fact]
        public void Q_ReturnsRows_ThroughItemStringAndTimeoutOverloads()
        {
            SQL.SetConnectionString(BdItem.Contabilidade, Cnn("jobs"));
            SQL.X(BdItem.Contabilidade, "create table Contas (id int, nome varchar(20)); insert into Contas values (1, 'a'); insert into Contas values (2, 'b')", SQL.EmptyParam);

            Assert.Equal(2, SQL.Q(BdItem.Contabilidade, "select * from Contas").Rows.Count);
            Assert.Equal("b", SQL.Q(Cnn("jobs"), "select nome from Contas where id = @id", SQL.Parameter("@id", 2)).Rows[0][0]);
            Assert.Equal(1, SQL.Q(BdItem.Contabilidade, "select id from Contas where nome = @a or nome = @b", 5, SQL.Parameter("@a", "a"), SQL.Parameter("@b", "z")).Rows.Count);
        }

        [Fact]
        public void X_RollsBackTheWholeTextWhenAStatementFails()
        {
            var cnn = Cnn("jobs");
            SQL.X(cnn, "create table Lotes (id int primary key)", SQL.EmptyParam);

            // The second insert repeats id 1 against the primary key, so X must throw SqlException
            // and roll back the first insert as well, leaving a count of 0.
            Assert.Throws<SqlException>(() => SQL.X(cnn, "insert into Lotes values (@id); insert into Lotes values (@id)", SQL.Parameter("@id", 1)));

            Assert.Equal(0L, SQL.S<long>(cnn, "select count(*) from Lotes", SQL.EmptyParam));
        }

        [Fact]
        public void X_NoTrans_KeepsStatementsBeforeTheFailure()
        {
            var cnn = Cnn("jobs");
            SQL.X_NoTrans(cnn, "create table Avulsos (id int primary key)", 30, null);

            // Same failure without a transaction: the first insert stays, so the count is expected
            // to be 1.
            Assert.Throws<SqlException>(() => SQL.X_NoTrans(cnn, "insert into Avulsos values (@id); insert into Avulsos values (@id)", 30, new[] { SQL.Parameter("@id", 1) }));

            Assert.Equal(1, SQL.S<int>(cnn, "select count(*) from Avulsos", SQL.EmptyParam));
        }

        [Fact]
        public void S_ConvertsTheScalar_AndGivesDefaultForNull()
        {
            var cnn = Cnn("jobs");

            // 3 + 4 is expected back as long 7; a null parameter, an empty result and a null
            // string are expected to give default(T): 0 for int and null for string.
            Assert.Equal(7L, SQL.S<long>(cnn, "select @a + @b", SQL.Parameter("@a", 3), SQL.Parameter("@b", 4)));
            Assert.Equal(0, SQL.S<int>(cnn, "select @n", SQL.Parameter<string>("@n", null)));
            Assert.Equal(0, SQL.S<int>(cnn, "select 1 where 1 = 0", SQL.EmptyParam));
            Assert.Null(SQL.S<string>(cnn, "select @n", SQL.Parameter<string>("@n", null)));
        }

        [Fact]
        public void BlankSql_GivesNullDefaultOrNothing_WithoutConnecting()
        {
            // Dead has no server behind it, so these pass only if blank or white-space text
            // returns before any connection is opened: null from Q, 0 from S, nothing from X and
            // X_NoTrans.
            Assert.Null(SQL.Q(Dead, " "));
            Assert.Equal(0, SQL.S<int>(Dead, "", SQL.EmptyParam));
            SQL.X(Dead, "\r\n", SQL.EmptyParam);
            SQL.X_NoTrans(Dead, " ", 30, null);
        }
    }
}
