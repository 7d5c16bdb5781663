-- The tables that Template.SalvarDados writes to (SQLite, as the SQL Server stand-in in stubs/ runs it).
-- Cards are registered in Cartoes by the larger access-control system, not by this program.
CREATE TABLE Cartoes (Cod_Pessoa INTEGER NOT NULL, CodigoDeBarras VARCHAR(20) NOT NULL);
CREATE TABLE UsuariosBioSagem (Codigo INTEGER PRIMARY KEY AUTOINCREMENT, Cod_Pessoa INTEGER, Cartao VARCHAR(20),
    Senha VARCHAR(20), master VARCHAR(1), Template1 VARCHAR(1024), Template2 VARCHAR(1024));
CREATE TABLE TemplatesHamsterSagem (NumInner INTEGER, Usuario VARCHAR(20), Template VARCHAR(1024), Template2 VARCHAR(1024), Acao INTEGER);
CREATE TABLE UsuariosEspecificosBioSagem (CodigoUsuario INTEGER, NumeroInner INTEGER);
