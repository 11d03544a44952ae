-- Stand-in for the Zenvitor ERP's database (an MS Access file in the real ERP): the ERP tables, columns and saved
-- queries that Zenvitor POS Gourmet reads and writes, as SQLite DDL, reached through ../access-odbc (the Access
-- ODBC driver stand-in). Derived from the SQL text, reader helpers and parameter types in the project; types are
-- guesses. The POS's own tables (POSGOURMET_*, POS_CARTAO*, KDS_*) are not here: the POS creates them itself.
-- Used by setup.sh with sample.sql.
-- Type names are chosen for sqliteodbc 0.9998's type mapping (what Mono then returns from GetValue):
--   INTEGER -> Int32, SMALLINT -> Int16, BIT -> Boolean, DOUBLE/NUMERIC -> Double,
--   DATETIME -> DateTime, VARCHAR(n)/TEXT -> String.
--   Avoid DECIMAL, CURRENCY, LONG, YESNO, COUNTER, MONEY: sqliteodbc reports those as VARCHAR (strings).
-- ID INTEGER PRIMARY KEY AUTOINCREMENT = Access AutoNumber. With it, GetSchemaTable() reports
-- IsAutoIncrement=True, which the template-copy INSERTs (FACTURAS, FACTURAS_ITENS, RECIBOS) rely on
-- to skip the ID. Without AUTOINCREMENT, sqliteodbc (FULL_METADATA build) reports False.
-- Tables whose ID the POS computes itself (Max(ID)+1) use a plain INTEGER PRIMARY KEY.
-- Access compares text case-insensitively; COLLATE NOCASE approximates that (ASCII letters only).
-- NUMERIC = Access Currency (money); DOUBLE = Access Double (quantities, rates).
-- Access Yes/No stores True as -1 and defaults to No (BIT DEFAULT 0); the shim makes BIT read -1 as true.
PRAGMA journal_mode = WAL;

-- ---------------------------------------------------------------- company / structure
CREATE TABLE UNIDADES (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  NIF VARCHAR(50) COLLATE NOCASE);

CREATE TABLE SUB_UNIDADES (                      -- warehouses / branches
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  UNIDADE_ID INTEGER,
  NOME VARCHAR(100) COLLATE NOCASE,
  DESCRICAO VARCHAR(255) COLLATE NOCASE,
  OrigemStock INTEGER,                           -- warehouse whose prices apply when it has none of its own
  M_Fax VARCHAR(255) COLLATE NOCASE);            -- read as WhatsApp contact list

CREATE TABLE CENTROS_CUSTO (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  UNIDADE_ID INTEGER);

-- ---------------------------------------------------------------- rooms / tables
CREATE TABLE SALAS (                             -- INSERT + SELECT @@IDENTITY
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  SALA VARCHAR(50) COLLATE NOCASE,
  DESCRICAO VARCHAR(255) COLLATE NOCASE,
  NivelAutorizacao INTEGER DEFAULT 0);

CREATE TABLE MESAS (                             -- INSERT + SELECT @@IDENTITY; joined to SALAS by name
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  SALA VARCHAR(50) COLLATE NOCASE,
  MESA VARCHAR(50) COLLATE NOCASE,
  LUGARES INTEGER,
  RESERVADA BIT DEFAULT 0,
  OCUPADA BIT DEFAULT 0,
  Bloqueada BIT DEFAULT 0,
  NivelAutorizacao INTEGER DEFAULT 0,
  ReservaNome VARCHAR(120) COLLATE NOCASE,
  ReservaDataHora DATETIME);

-- ---------------------------------------------------------------- users / permissions
CREATE TABLE UTILIZADOR (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  LOGIN_NOME VARCHAR(50) COLLATE NOCASE,
  NOME VARCHAR(100) COLLATE NOCASE,
  NIVEL_ID INTEGER,                              -- 0..3
  PERFIL INTEGER,                                -- -> UTILIZADOR_PERFIL.ID
  LOGIN_TIPO INTEGER,                            -- 0 = active
  UtilizaPOS BIT DEFAULT 0,
  PASSWORD VARCHAR(64),                          -- password/PIN as the ERP stores it (plain); NULL or '' = not set yet
  PASSWORD_INICIAL BIT DEFAULT 0);               -- ERP-assigned initial password, to be replaced at first login

CREATE TABLE UTILIZADOR_PERFIL (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  NOME VARCHAR(100) COLLATE NOCASE);

CREATE TABLE Navegador_Permissoes (              -- Chave like 'DocTipo;FR;add;...'
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  UTILIZADOR_PERFIL INTEGER,
  Chave VARCHAR(255) COLLATE NOCASE,
  Permite BIT DEFAULT 0);

-- ---------------------------------------------------------------- shifts / cash registers
CREATE TABLE Caixas (                            -- register types
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  CAIXA VARCHAR(50) COLLATE NOCASE,
  DESCRICAO VARCHAR(255) COLLATE NOCASE);

CREATE TABLE SUB_UNIDADES_CAIXAS (               -- shifts; ID = IIf(IsNull(Max(ID)),0,Max(ID))+1 by the POS
  ID INTEGER PRIMARY KEY,
  SUB_UNIDADE_ID INTEGER,
  TipoCAIXAid INTEGER,
  UTILIZADOR_ID INTEGER,
  POSTO VARCHAR(100) COLLATE NOCASE,             -- 'SERVER\STATION', matched with LIKE 'SERVER\%'
  DATA_ABERTURA DATETIME,
  HORA_ABERTURA DATETIME,
  DATA_FECHO DATETIME,
  HORA_FECHO DATETIME,
  SALDO_ABERTURA NUMERIC,
  SALDO_FECHO NUMERIC,
  NumerarioValor NUMERIC,
  NumerarioDiferenca NUMERIC,
  ABERTO BIT DEFAULT 0,
  FECHADO BIT DEFAULT 0,
  idContaOrigem1 INTEGER,
  idContaOrigem2 INTEGER,
  idContaOrigem3 INTEGER);

-- ---------------------------------------------------------------- catalog
CREATE TABLE PRODUTOS_GRUPOS (                   -- families
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  NOME VARCHAR(100) COLLATE NOCASE,
  DESCRICAO VARCHAR(255) COLLATE NOCASE,
  UtilizaPOS BIT DEFAULT 0);

CREATE TABLE PRODUTOS_SUB_GRUPOS (               -- sub-families
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  GRUPO_ID INTEGER,
  NOME VARCHAR(100) COLLATE NOCASE,
  DESCRICAO VARCHAR(255) COLLATE NOCASE);

CREATE TABLE PRODUTOS (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  CODIGO VARCHAR(50) COLLATE NOCASE,             -- legacy key = FACTURAS_ITENS.P_CODIGO, PRODUTOS_STOCK.P_CODIGO
  NOME VARCHAR(255) COLLATE NOCASE,
  NOME2 VARCHAR(255) COLLATE NOCASE,             -- production destination name
  Referencias VARCHAR(255) COLLATE NOCASE,
  GRUPO_ID INTEGER,
  SUB_GRUPO_ID INTEGER,
  IMPOSTO_ID INTEGER,                            -- -> Facturas_IVA_isencao.ID
  MOVIMENTA_STOCK BIT DEFAULT 0,
  DESCONTINUADO BIT DEFAULT 0,
  UN1 VARCHAR(20) COLLATE NOCASE,                -- units of measure 1/2/3 and factors of 2 and 3
  UN2 VARCHAR(20) COLLATE NOCASE,
  UN3 VARCHAR(20) COLLATE NOCASE,
  FACTOR2 DOUBLE,
  FACTOR3 DOUBLE,
  UnidadeBase INTEGER,
  UnidadeVenda INTEGER,
  UnidadeVendaF DOUBLE,
  OPCAO_5 BIT DEFAULT 0,                         -- highlighted
  OPCAO_7 BIT DEFAULT 0,                         -- favourite
  CodigoBarrasStock VARCHAR(50) COLLATE NOCASE,
  CodigoBarrasGrosso VARCHAR(50) COLLATE NOCASE,
  CodigoBarrasRetalho VARCHAR(50) COLLATE NOCASE,
  comanda_1_print BIT DEFAULT 0, comanda_2_print BIT DEFAULT 0, comanda_3_print BIT DEFAULT 0, comanda_4_print BIT DEFAULT 0,
  comanda_1_monitor BIT DEFAULT 0, comanda_2_monitor BIT DEFAULT 0, comanda_3_monitor BIT DEFAULT 0, comanda_4_monitor BIT DEFAULT 0);

CREATE TABLE PRODUTOS_PRECOS (                   -- net prices (without VAT) per warehouse, units 1/2/3
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  PRODUTO_ID INTEGER,
  SUB_UNIDADE_ID INTEGER,
  PVP1 NUMERIC,
  PVP2 NUMERIC,
  PVP3 NUMERIC,
  DATA_ALTERACAO DATETIME);

CREATE TABLE Facturas_IVA_isencao (              -- VAT codes
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  Descricao VARCHAR(100) COLLATE NOCASE,
  Taxa DOUBLE);

CREATE TABLE PRODUTOS_ASSEMBLAGEM (              -- recipes / modifiers
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  ArtigoPai VARCHAR(50) COLLATE NOCASE,
  Artigo VARCHAR(50) COLLATE NOCASE,
  Descricao VARCHAR(255) COLLATE NOCASE,
  Quant DOUBLE,
  PVP_STK NUMERIC,
  MostrarNoDocumento BIT DEFAULT 0,
  MostrarValor BIT DEFAULT 0,
  MOVIMENTA_STK BIT DEFAULT 0,
  PermiteRemover BIT DEFAULT 0);

CREATE TABLE PRODUTOS_STOCK (                    -- stock movements; stock = Sum(QUANT)
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  SUB_UNIDADE_ID INTEGER,
  MOVIMENTO_ID INTEGER,
  DATA DATETIME,
  P_CODIGO VARCHAR(50) COLLATE NOCASE,
  QUANT DOUBLE,
  NrLote VARCHAR(50) COLLATE NOCASE,
  COR VARCHAR(50) COLLATE NOCASE,
  NrENCOMENDA VARCHAR(50) COLLATE NOCASE,
  FORNECEDOR_ID INTEGER,
  DESTINO_ID INTEGER,
  GUIA_ID INTEGER,
  DOC_ID INTEGER,
  DOCITEM_ID INTEGER,
  MOTIVO VARCHAR(255) COLLATE NOCASE,
  PVP_STK NUMERIC,
  DOCITEM_ORIGEM VARCHAR(50) COLLATE NOCASE,     -- the POS inserts ''
  DOCAssemblagem_ID INTEGER);

-- lstArtigosPrecos / lstArtigosGeral are saved queries in the ERP; their text is not in the POS code, so these
-- views are built from what the POS reads in them. lstArtigosPrecos: one row per warehouse and product, with its
-- price there (its own row in PRODUTOS_PRECOS, else its OrigemStock warehouse's; empty where it has none, as a raw
-- material) and the warehouse stock.
-- lstArtigosGeral: one row per product and warehouse where it has its own price row.
CREATE VIEW lstArtigosPrecos AS
SELECT P.ID, S.ID AS SUB_UNIDADE_ID, P.CODIGO AS ItemSKU, P.CODIGO AS Artigo, P.NOME AS DESIGNACAO,
  P.GRUPO_ID, G.NOME AS familia, P.SUB_GRUPO_ID, SG.NOME AS sub_familia,
  R.PVP1 AS PVP, IVA.Taxa AS taxa, P.IMPOSTO_ID AS IVA_ID, P.UN1 AS UN,
  (SELECT IFNULL(Sum(K.QUANT), 0) FROM PRODUTOS_STOCK AS K WHERE K.P_CODIGO=P.CODIGO AND K.SUB_UNIDADE_ID=S.ID) AS Stock,
  P.MOVIMENTA_STOCK, P.OPCAO_7 AS Opcao_7, P.CodigoBarrasRetalho AS ean, P.DESCONTINUADO
FROM SUB_UNIDADES AS S
  INNER JOIN PRODUTOS AS P
  LEFT JOIN PRODUTOS_PRECOS AS R ON R.ID=IFNULL(
    (SELECT Max(X.ID) FROM PRODUTOS_PRECOS AS X WHERE X.PRODUTO_ID=P.ID AND X.SUB_UNIDADE_ID=S.ID),
    (SELECT Max(X.ID) FROM PRODUTOS_PRECOS AS X WHERE X.PRODUTO_ID=P.ID AND X.SUB_UNIDADE_ID=S.OrigemStock))
  LEFT JOIN PRODUTOS_GRUPOS AS G ON G.ID=P.GRUPO_ID
  LEFT JOIN PRODUTOS_SUB_GRUPOS AS SG ON SG.ID=P.SUB_GRUPO_ID
  LEFT JOIN Facturas_IVA_isencao AS IVA ON IVA.ID=P.IMPOSTO_ID;

CREATE VIEW lstArtigosGeral AS
SELECT P.ID, R.SUB_UNIDADE_ID, P.CODIGO AS Artigo, P.NOME AS DESIGNACAO,
  P.GRUPO_ID, G.NOME AS familia, P.SUB_GRUPO_ID, SG.NOME AS sub_familia,
  R.PVP1 AS PVP, P.IMPOSTO_ID AS IVA_ID, P.UN1 AS UnStock, P.OPCAO_7, P.CodigoBarrasRetalho AS EAN, P.DESCONTINUADO
FROM PRODUTOS AS P
  INNER JOIN PRODUTOS_PRECOS AS R ON R.PRODUTO_ID=P.ID
    AND R.ID=(SELECT Max(X.ID) FROM PRODUTOS_PRECOS AS X WHERE X.PRODUTO_ID=P.ID AND X.SUB_UNIDADE_ID=R.SUB_UNIDADE_ID)
  LEFT JOIN PRODUTOS_GRUPOS AS G ON G.ID=P.GRUPO_ID
  LEFT JOIN PRODUTOS_SUB_GRUPOS AS SG ON SG.ID=P.SUB_GRUPO_ID;

-- ---------------------------------------------------------------- payments / accounts
CREATE TABLE PAGAMENTOS_MODO (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  TIPO VARCHAR(50) COLLATE NOCASE,
  DESCRICAO VARCHAR(255) COLLATE NOCASE,
  Rubrica VARCHAR(10) COLLATE NOCASE,            -- 'NU' = cash
  ContaCorrente BIT DEFAULT 0,
  Banco BIT DEFAULT 0,
  BancoID INTEGER,
  BancoIDConta INTEGER,
  Pagamentos BIT DEFAULT 0,
  Recebimentos BIT DEFAULT 0,
  PontosValor DOUBLE,
  Moeda VARCHAR(10) COLLATE NOCASE);

CREATE TABLE CONTAS (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  UltimoMovimento INTEGER);

CREATE TABLE CONTAS_MOVIMENTOS (                 -- ID assigned by the POS (Max(UltimoMovimento)+1)
  ID INTEGER PRIMARY KEY,
  CONTA_ID INTEGER,
  DATA DATETIME,
  HORA DATETIME,                                 -- time on 1899-12-30
  DESCRICAO VARCHAR(255) COLLATE NOCASE,
  CREDEB VARCHAR(1) COLLATE NOCASE,
  VALOR NUMERIC,
  VALOR_MDA1 NUMERIC,
  MOEDA VARCHAR(10) COLLATE NOCASE,
  TAXA_CONVERSAO DOUBLE,
  CAMBIO DOUBLE,
  ENTIDADE_ID INTEGER,
  UTILIZADOR_ID INTEGER,
  FACTURA_ID INTEGER,
  RECIBO_ID INTEGER,
  Tipo_Movimento INTEGER,
  TipoMovID INTEGER,
  anulado BIT DEFAULT 0,
  SaldoActual NUMERIC,
  idCaixaMov INTEGER);

CREATE TABLE CONTA_CORRENTE (                    -- customer current account
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  CLIENTE_ID INTEGER,
  FACTURA_ID INTEGER,
  DESCRICAO VARCHAR(255) COLLATE NOCASE,
  DEB NUMERIC,
  CRE NUMERIC,
  ANULADO BIT DEFAULT 0);

-- ---------------------------------------------------------------- customers / entities
CREATE TABLE CLIENTES (                          -- entities; ID = Max(ID)+1 by the POS, then UPDATE
  ID INTEGER PRIMARY KEY,
  CODIGO VARCHAR(50) COLLATE NOCASE,
  NOME VARCHAR(255) COLLATE NOCASE,
  NIF VARCHAR(50) COLLATE NOCASE,
  M_Telefone VARCHAR(100) COLLATE NOCASE,
  M_Email VARCHAR(255) COLLATE NOCASE,
  M_Morada VARCHAR(255) COLLATE NOCASE,
  M_Bairro VARCHAR(100) COLLATE NOCASE,
  M_CP VARCHAR(20) COLLATE NOCASE,
  M_Fax VARCHAR(100) COLLATE NOCASE,
  M_Localidade_ID INTEGER,
  M_Provincia_ID INTEGER,
  M_Pais_ID INTEGER,
  SaldoActual NUMERIC,
  LimiteCred NUMERIC,
  TIPO_CLIENTE INTEGER,                          -- POS writes -1; 0 = entity that is not a customer
  ClienteAnulado BIT DEFAULT 0);

CREATE TABLE Clientes_Cartoes_Movimentos (       -- loyalty points
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  Cliente_ID INTEGER,
  Montante NUMERIC);

-- The POS reads a document's customer from ENTIDADES by the CLIENTES id (customers are ERP entities), and the
-- participation entity of a document by ENTIDADES.ID: a read-only view of the same rows here.
CREATE VIEW ENTIDADES AS
SELECT ID, NOME, NIF, M_Morada, M_Bairro, M_CP, M_Telefone, M_Fax, M_Email, M_Localidade_ID, M_Provincia_ID, M_Pais_ID
FROM CLIENTES;

-- ---------------------------------------------------------------- documents
CREATE TABLE FACTURAS_TIPO (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,          -- includes negative ids (-100, -102, -11)
  TIPO VARCHAR(10) COLLATE NOCASE,
  DESCRICAO VARCHAR(255) COLLATE NOCASE,
  SAFTInvoiceType VARCHAR(10) COLLATE NOCASE,
  SAFTSourceDocuments VARCHAR(50) COLLATE NOCASE,
  FINANCEIRO_TIPO_ID INTEGER,                    -- 1 / -1 / 0
  MOVIMENTO_ID INTEGER,
  Financeiro BIT DEFAULT 0,
  LiquidacaoObrigatoria BIT DEFAULT 0,
  DocLiquidacao BIT DEFAULT 0,
  IVA BIT DEFAULT 0,
  ActualizaPCM BIT DEFAULT 0,
  ActualizaPCU BIT DEFAULT 0,
  Stock BIT DEFAULT 0,
  ContaCorrente BIT DEFAULT 0,
  QuantidadeNegativa BIT DEFAULT 0,
  ValorTotalNegativo BIT DEFAULT 0,
  NivelAutorizacao INTEGER,
  idTipoDocNC INTEGER,
  DescontoMax DOUBLE,
  TrataComissao BIT DEFAULT 0,
  TipoDocComissao INTEGER,
  Conta VARCHAR(50) COLLATE NOCASE,
  Diario INTEGER,
  Conta_ID INTEGER,
  IMPRESSORA VARCHAR(255) COLLATE NOCASE,
  FicheiroPOS VARCHAR(255) COLLATE NOCASE,
  NrCOPIAS INTEGER,
  Visualizar BIT DEFAULT 0);

CREATE TABLE FACTURAS_NUMERADOR (                -- INSERT + SELECT @@IDENTITY
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  TIPODOC INTEGER,
  ARMAZEMID INTEGER,
  ANO INTEGER,
  PREFIXO VARCHAR(20) COLLATE NOCASE,
  SUFIXO VARCHAR(20) COLLATE NOCASE,
  NUMERO INTEGER,
  DATAINICIAL DATETIME,
  DATAFINAL DATETIME,
  DataUltimo DATETIME,
  idUltimo INTEGER,
  hashUltimo TEXT,
  POR_ARMAZEM BIT DEFAULT 0);                              -- also added by the POS via ALTER TABLE ... BIT DEFAULT 0

-- Header rows are inserted by copying the newest row ("SELECT * ... WHERE ID=(SELECT Max(ID) ...)")
-- and overwriting columns by name, so the real ERP table has more columns than listed here;
-- every column below is read or written by the POS.
CREATE TABLE FACTURAS (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  TIPO_ID INTEGER,
  NUMERO INTEGER,
  NUMERADOR_ID INTEGER,                          -- also added by the POS via ALTER TABLE ... LONG
  NrDOCUMENTO VARCHAR(50) COLLATE NOCASE,
  NrENCOMENDA VARCHAR(50) COLLATE NOCASE,
  DATA DATETIME,
  HORA DATETIME,
  SUB_UNIDADE_ID INTEGER,
  CAIXA_ID INTEGER,                              -- shift (SUB_UNIDADES_CAIXAS.ID)
  MesaID INTEGER,
  UTILIZADOR_ID INTEGER,
  CLIENTE_ID INTEGER,
  CLIENTE_ALIAS VARCHAR(100) COLLATE NOCASE,
  FORNECEDOR_ID INTEGER,
  PAGAMENTO_ID INTEGER,
  C_Nome VARCHAR(255) COLLATE NOCASE,
  C_NIF VARCHAR(50) COLLATE NOCASE,
  M_Telefone VARCHAR(100) COLLATE NOCASE,
  M_Email VARCHAR(255) COLLATE NOCASE,
  M_Morada VARCHAR(255) COLLATE NOCASE,
  M_Bairro VARCHAR(100) COLLATE NOCASE,
  M_CP VARCHAR(20) COLLATE NOCASE,
  M_Fax VARCHAR(100) COLLATE NOCASE,
  M_Localidade_ID INTEGER,
  M_Provincia_ID INTEGER,
  M_Pais_ID INTEGER,
  DocExterno VARCHAR(100) COLLATE NOCASE,        -- 'LINHAS REMOVIDAS'
  Nr_REM VARCHAR(50) COLLATE NOCASE,
  NrCONTRACTO VARCHAR(50) COLLATE NOCASE,
  OBS TEXT COLLATE NOCASE,
  ANULADA BIT DEFAULT 0,
  LANCADA BIT DEFAULT 0,
  bloqueada BIT DEFAULT 0,
  Fechado BIT DEFAULT 0,
  DocNovo BIT DEFAULT 0,
  ISeloProcessado BIT DEFAULT 0,
  CONTRA_VALOR BIT DEFAULT 0,
  Encargos BIT DEFAULT 0,
  EncargosProcessados BIT DEFAULT 0,
  ActualizaPCM BIT DEFAULT 0,
  ActualizaPCU BIT DEFAULT 0,
  TipoFinanceiro INTEGER,
  MovimentoStk INTEGER,                          -- written as int (movement id) and compared =0
  DESCONTO DOUBLE,
  TAXA_CONVERSAO DOUBLE,
  CAMBIO DOUBLE,
  CAMBIO_ALT DOUBLE,
  DIAS_PAGAMENTO INTEGER,
  TOTAL NUMERIC,
  TOTALalt NUMERIC,
  TOTALInterno NUMERIC,
  total_IVA NUMERIC,
  TOTALIPC NUMERIC,
  TOTAL_DESCONTOS NUMERIC,
  TOTAL_DESCONTOSArtigos NUMERIC,
  TOTAL_PAGO NUMERIC,
  TOTAL_PAGOalt NUMERIC,
  TOTALInterno_Pago NUMERIC,
  TOTALComissao NUMERIC,
  EntidadeComissao INTEGER,
  PercentagemComissao DOUBLE,
  IdDocComissao INTEGER,
  ComissaoProcessada BIT DEFAULT 0,
  IVA_cat_modoID INTEGER,
  IVA_cat_perc DOUBLE,
  IVA_cat_valor NUMERIC,
  ValorSujeitoRetencao NUMERIC,
  ValorSujeitoEncargos NUMERIC,
  EncargosTotal NUMERIC,
  ServicoTotal NUMERIC,
  UltimaParcela NUMERIC,
  MOEDA_CODIGO VARCHAR(10) COLLATE NOCASE,
  MOEDA_CODIGO_CV VARCHAR(10) COLLATE NOCASE,
  HASH TEXT,                                     -- fiscal signature (>=128 chars)
  VALEXT TEXT,                                   -- signature input / test marker
  VALExtMda2 TEXT,
  ValExtPago TEXT,                               -- payment summary
  DetalhePagPOS TEXT,
  EstadoActual VARCHAR(100) COLLATE NOCASE,
  PostoNome VARCHAR(100) COLLATE NOCASE,
  PostoUser VARCHAR(100) COLLATE NOCASE,
  DocOrigem INTEGER,
  DocDestino INTEGER,
  DocVendedorID INTEGER,
  RECIBO_ID INTEGER,
  IDOriginal INTEGER,
  IDRegistoExportacao INTEGER,
  idProcessamento INTEGER,
  idFuncionario INTEGER,
  idVeiculo INTEGER,
  idProjecto INTEGER,
  idReserva INTEGER,
  NrIMPRESSOES INTEGER,
  NrLinhas INTEGER,
  UltimaUtilizacao DATETIME,                     -- optimistic-concurrency stamp
  DATA_CRIACAO DATETIME,
  DATA_GRAVACAO DATETIME,
  DATA_PRIMEIRA_IMPRESSAO DATETIME);

CREATE TABLE FACTURAS_ITENS (                    -- inserted by copying a template row, like FACTURAS
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  FACTURA_ID INTEGER,
  LinhaNr INTEGER,
  NivelDaLinha INTEGER,
  ArtigoPaiID INTEGER,                           -- modifier lines point to their parent line
  P_CODIGO VARCHAR(50) COLLATE NOCASE,
  DESCRICAO VARCHAR(255) COLLATE NOCASE,
  OBS TEXT COLLATE NOCASE,
  UN VARCHAR(20) COLLATE NOCASE,
  QUANT DOUBLE,
  QuantCaixa DOUBLE,
  QuantFormula DOUBLE,
  QuantidadeOriginal DOUBLE,
  QuantidadeEntrega DOUBLE,
  FactorConvOriginal DOUBLE,
  UnidadeBaseID INTEGER,
  UnidadeMovimentoID INTEGER,
  NrLote VARCHAR(50) COLLATE NOCASE,
  COR VARCHAR(50) COLLATE NOCASE,
  DESCONTO DOUBLE,
  FOB NUMERIC,
  CIF NUMERIC,
  TAXA_CONV DOUBLE,
  PVP NUMERIC,
  PVP0 NUMERIC,
  PUN NUMERIC,
  IVA DOUBLE,                                    -- VAT %
  IVA_ID INTEGER,
  IVA_Valor NUMERIC,
  IPC DOUBLE,
  ValorIPC NUMERIC,
  TOTAL_ITEM NUMERIC,
  TOTAL_ITEM_DESCONTO NUMERIC,
  TOTAL_PAGO_ITEM NUMERIC,
  ServicosRetencaoValor NUMERIC,
  ArtigoEncargosTotal NUMERIC,
  EncargosFOB NUMERIC,
  custoAssemblagem NUMERIC,
  DEB_CRE BIT DEFAULT 0,
  LANCADO BIT DEFAULT 0,
  P_MANUAL BIT DEFAULT 0,
  MovStock BIT DEFAULT 0,
  IPCprocessado BIT DEFAULT 0,
  PCMprocessado BIT DEFAULT 0,
  StockActualizado BIT DEFAULT 0,
  Assemblagem BIT DEFAULT 0,
  ImprimirEmDoc BIT DEFAULT 0,
  ImprimirEmConsulta BIT DEFAULT 0,
  ImprimirEmComanda BIT DEFAULT 0,
  DocAnulado BIT DEFAULT 0,
  LinhaRemovida BIT DEFAULT 0,
  ArtigoEncargos BIT DEFAULT 0,
  ArtigoEncargosProcessados BIT DEFAULT 0,
  TipoMovStk INTEGER,
  FINANCEIRO_TIPO_ID INTEGER,
  DataMov DATETIME,
  DataInsercao DATETIME,
  DataUltimaModificacao DATETIME,
  datahora_removida DATETIME,
  UtilizadorRemocao_ID INTEGER,
  RemovidoPor_ID INTEGER,
  Vendedor_ID INTEGER,
  EntID INTEGER,
  ArmazemID INTEGER,
  CaixaID INTEGER,
  docNumero INTEGER,
  docTipoID INTEGER,
  docSerie VARCHAR(50) COLLATE NOCASE,
  DocOrigem_ITEM INTEGER,                        -- credit-note line -> source line
  linhaGUID VARCHAR(50) COLLATE NOCASE,
  API_status INTEGER,
  IDOriginal INTEGER,
  IDRegistoExportacao INTEGER,
  EncargosDocID INTEGER,
  Veiculo_ID INTEGER,
  Curso_Inscricao_ID INTEGER);

CREATE TABLE RECIBOS (                           -- payment lines, inserted by copying the newest row
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  FACTURA_ID INTEGER,
  ReciboID INTEGER,                              -- settlement document
  DOC INTEGER,
  CODIGO INTEGER,
  DATA DATETIME,
  PAGAMENTO_ID INTEGER,
  VALOR NUMERIC,
  SALDOANTERIOR NUMERIC,
  TAXA_CONVERSAO DOUBLE,
  MOEDA_CODIGO VARCHAR(10) COLLATE NOCASE,
  DESCRICAO VARCHAR(255) COLLATE NOCASE,
  TIPO VARCHAR(5) COLLATE NOCASE,                -- 'R' / 'P'
  TIPO_ID INTEGER,
  FACTURA_FINANCEIRO_ID INTEGER,
  UTILIZADOR_ID INTEGER,
  CAIXAPAG_ID INTEGER,                           -- shift
  BancoContaID INTEGER,
  BancoNumTrans VARCHAR(100) COLLATE NOCASE,
  DocPagID INTEGER,
  Parcela INTEGER,
  Parcelas INTEGER,
  IDOriginal INTEGER,
  IDRegistoExportacao INTEGER,
  ANULADO BIT DEFAULT 0,
  LANCADO BIT DEFAULT 0,
  BLOQUEADA BIT DEFAULT 0,
  ServicosRetencao BIT DEFAULT 0,
  Rec_Extenso TEXT,
  Rec_ExtensoMda2 TEXT,
  OBS TEXT COLLATE NOCASE,
  PostoNome VARCHAR(100) COLLATE NOCASE);

CREATE TABLE Facturas_Itens_Entrega (            -- deliveries
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  idFactura INTEGER,
  idLinha INTEGER,
  idEntrega INTEGER,                             -- Max(idEntrega)+1 by the POS
  Data DATETIME,
  Hora DATETIME,
  Quantidade DOUBLE,
  Pendente DOUBLE,
  Obs TEXT COLLATE NOCASE,
  Anulado BIT DEFAULT 0);

CREATE TABLE Historico (                         -- audit log
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  data DATETIME,
  hora DATETIME,
  pc VARCHAR(100) COLLATE NOCASE,
  utilizador_id INTEGER,
  NewID INTEGER,
  modulo TEXT COLLATE NOCASE,
  form VARCHAR(100) COLLATE NOCASE);

-- ---------------------------------------------------------------- licence (AccessErpLicenseValidator)
CREATE TABLE LICENCA (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  HASH TEXT,
  CLIENTE VARCHAR(255) COLLATE NOCASE,
  CONTRIBUINTE VARCHAR(50) COLLATE NOCASE,
  DATAINICIO DATETIME,
  DATAFIM DATETIME);

CREATE TABLE LICENCA_MODULOS (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  CODIGO VARCHAR(20) COLLATE NOCASE,
  MODULO_ID INTEGER,
  DESCRICAO VARCHAR(255) COLLATE NOCASE,
  DATAINICIO DATETIME,
  DATAFIM DATETIME,
  ASSINATURA TEXT);

CREATE TABLE LICENCA_POSTOS (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  POSTO VARCHAR(100) COLLATE NOCASE,
  SERIAL VARCHAR(100) COLLATE NOCASE,
  MODULOS VARCHAR(255) COLLATE NOCASE,
  DATAREGISTO DATETIME);

-- ---------------------------------------------------------------- hotel (AccessErpHotelReader)
CREATE TABLE HTReservas (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  ClienteID INTEGER,
  ClienteNome VARCHAR(255) COLLATE NOCASE,
  ModalidadeID INTEGER);

CREATE TABLE HTReservasEstado (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  Descricao VARCHAR(100) COLLATE NOCASE);

CREATE TABLE HTQuartos (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  Numero VARCHAR(20) COLLATE NOCASE,
  Nome VARCHAR(100) COLLATE NOCASE);

CREATE TABLE HTReservasQuartos (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  ReservaID INTEGER,
  QuartoID INTEGER,
  EstadoID INTEGER,
  HospedeID INTEGER,
  HospedeNome VARCHAR(255) COLLATE NOCASE,
  NumAdultos INTEGER,
  NumCriancas INTEGER,
  NumBebes INTEGER,
  rDataCheckIn DATETIME,
  rDataCheckOut DATETIME);
