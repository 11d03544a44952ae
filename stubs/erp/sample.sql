-- Stand-in for the Zenvitor ERP's data: a small sample company as an ERP user would have entered it in the ERP
-- (a restaurant in Luanda), loaded by setup.sh after schema.sql. Dates and the fiscal year follow the day setup
-- runs. No shift is open, no document has been issued, and there is no licence record.
-- Operators (LOGIN_NOME / PIN): ADMIN 1234 (level 3), GERENTE 2222 (level 2), JOAO 1111 (level 1),
-- ANA 0000 (level 1, the ERP's initial password, to be replaced at first login), PEDRO (level 1, no password yet),
-- CARLOS 3333 (level 1, inactive in the ERP).

-- ---------------------------------------------------------------- company, warehouses
INSERT INTO UNIDADES (ID, NIF) VALUES (1, '5417123450');
INSERT INTO SUB_UNIDADES (ID, UNIDADE_ID, NOME, DESCRICAO, OrigemStock, M_Fax) VALUES
  (1, 1, 'Restaurante', 'Restaurante Sabor do Atlântico', 0, '+244923000100'),
  (2, 1, 'Take-away', 'Balcão de take-away (preços do Restaurante)', 1, '');
INSERT INTO CENTROS_CUSTO (ID, UNIDADE_ID) VALUES (1, 1), (2, 1);

-- ---------------------------------------------------------------- document types and this year's series
INSERT INTO FACTURAS_TIPO (ID, TIPO, DESCRICAO, SAFTInvoiceType, SAFTSourceDocuments, FINANCEIRO_TIPO_ID, MOVIMENTO_ID,
  Financeiro, LiquidacaoObrigatoria, DocLiquidacao, IVA, Stock, ContaCorrente, QuantidadeNegativa, ValorTotalNegativo,
  NivelAutorizacao, idTipoDocNC, DescontoMax, TrataComissao, TipoDocComissao, IMPRESSORA, FicheiroPOS, NrCOPIAS, Visualizar) VALUES
  (5, 'FR', 'Factura/Recibo', 'FR', 'SalesInvoices', -1, 1, -1, -1, 0, -1, -1, 0, 0, 0, 1, 55, 10, 0, 0, '', '', 1, 0),
  (1, 'FT', 'Factura', 'FT', 'SalesInvoices', -1, 1, -1, 0, 0, -1, -1, -1, 0, 0, 2, -11, 10, 0, 0, '', '', 1, 0),
  (3, 'PC', 'Consulta de Mesa', 'PC', 'InternalDocuments', -1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, '', '', 1, 0),
  (-11, 'NC', 'Nota de Crédito', 'NC', 'SalesInvoices', 1, -1, -1, 0, 0, -1, -1, -1, 0, 0, 2, 0, 0, 0, 0, '', '', 1, 0),
  (55, 'DV', 'Nota de Crédito (Devolução)', 'NC', 'SalesInvoices', 1, -1, -1, -1, 0, -1, -1, 0, 0, 0, 2, 0, 0, 0, 0, '', '', 1, 0),
  (-5, 'RC', 'Recibo', 'RC', 'Payments', -1, 0, -1, -1, -1, 0, 0, -1, 0, 0, 1, 0, 0, 0, 0, '', '', 1, 0),
  (-100, 'MC', 'Movimento de Caixa', '', '', 0, 0, -1, 0, 0, 0, 0, 0, -1, -1, 2, 0, 0, 0, 0, '', '', 1, 0),
  (-102, 'PD', 'Pedido', '', 'InternalDocuments', 0, 0, 0, 0, 0, 0, 0, 0, -1, -1, 1, 0, 0, 0, 0, '', '', 1, 0);
INSERT INTO FACTURAS_NUMERADOR (TIPODOC, ARMAZEMID, ANO, PREFIXO, SUFIXO, NUMERO, DATAINICIAL, DATAFINAL, DataUltimo, idUltimo, hashUltimo, POR_ARMAZEM)
SELECT ID, 0, CAST(strftime('%Y', 'now', 'localtime') AS INTEGER), '', '', 0, strftime('%Y-01-01 00:00:00', 'now', 'localtime'),
  strftime('%Y-12-31 00:00:00', 'now', 'localtime'), strftime('%Y-01-01 00:00:00', 'now', 'localtime'), 0, '', 0
FROM FACTURAS_TIPO WHERE ID IN (5, 1, 3, -11, 55, -5) ORDER BY ID DESC;

-- ---------------------------------------------------------------- users, profiles, permissions
INSERT INTO UTILIZADOR_PERFIL (ID, NOME) VALUES (1, 'Administração'), (2, 'Gerência'), (3, 'Sala');
INSERT INTO UTILIZADOR (ID, LOGIN_NOME, NOME, NIVEL_ID, PERFIL, LOGIN_TIPO, UtilizaPOS, PASSWORD, PASSWORD_INICIAL) VALUES
  (1, 'ADMIN', 'Administrador', 3, 1, 0, -1, '1234', 0),
  (2, 'GERENTE', 'Marta Sousa', 2, 2, 0, -1, '2222', 0),
  (3, 'JOAO', 'João Baptista', 1, 3, 0, -1, '1111', 0),
  (4, 'ANA', 'Ana Domingos', 1, 3, 0, -1, '0000', -1),
  (5, 'PEDRO', 'Pedro Manuel', 1, 3, 0, -1, '', 0),
  (6, 'CARLOS', 'Carlos Neto', 1, 3, 1, -1, '3333', 0);

-- Document permissions DocTipo;<type>;<action>;<type id>, per profile.
WITH grants (perfil, tipo, accao) AS (VALUES
  (1, '*', 'add'), (1, '*', 'view'), (1, '*', 'edit'), (1, '*', 'del'), (1, '*', 'print'), (1, '*', 'reprint'),
  (1, '*', 'email'), (1, '*', 'devolucao'), (1, '*', 'Entregas'), (1, '*', 'SemStock'), (1, '*', 'quantidade'),
  (1, '*', 'preco'), (1, '*', 'desconto'), (1, '*', 'taxa'), (1, '*', 'designacao'), (1, '*', 'RemoverLinhas'),
  (1, '*', 'DividirConta'), (1, '*', 'JuntarContas'), (1, '*', 'TransferirItens'), (1, '*', 'TrocarMesa'),
  (2, 'FR', 'add'), (2, 'FT', 'add'), (2, 'PC', 'add'), (2, 'NC', 'add'), (2, 'DV', 'add'), (2, 'RC', 'add'), (2, 'PD', 'add'),
  (2, '*', 'view'), (2, '*', 'print'), (2, '*', 'reprint'), (2, '*', 'email'), (2, 'FR', 'edit'), (2, 'FT', 'edit'),
  (2, 'FR', 'devolucao'), (2, 'FT', 'devolucao'), (2, 'FR', 'Entregas'), (2, 'FT', 'Entregas'),
  (2, '*', 'quantidade'), (2, '*', 'preco'), (2, '*', 'desconto'), (2, '*', 'RemoverLinhas'), (2, '*', 'DividirConta'),
  (2, '*', 'JuntarContas'), (2, '*', 'TransferirItens'), (2, '*', 'TrocarMesa'),
  (3, 'FR', 'add'), (3, 'FR', 'view'), (3, 'FR', 'print'), (3, 'PC', 'print'), (3, 'FR', 'quantidade'),
  (3, 'FR', 'DividirConta'), (3, 'FR', 'JuntarContas'), (3, 'FR', 'TransferirItens'), (3, 'FR', 'TrocarMesa'))
INSERT INTO Navegador_Permissoes (UTILIZADOR_PERFIL, Chave, Permite)
SELECT g.perfil, 'DocTipo;' || ft.TIPO || ';' || g.accao || ';' || ft.ID, -1
FROM grants AS g INNER JOIN FACTURAS_TIPO AS ft ON g.tipo IN ('*', ft.TIPO)
WHERE ft.ID IN (5, 1, 3, -11, 55, -5, -102);

-- Navigation, customers, articles and warehouses (price lists).
INSERT INTO Navegador_Permissoes (UTILIZADOR_PERFIL, Chave, Permite) VALUES
  (1, 'TesourariaCaixasAbertura', -1), (1, 'TesourariaCaixasFecho', -1), (1, 'ExtractoEmpresa', -1),
  (1, 'Entidade', -1), (1, 'EntidadeNovo', -1), (1, 'EntidadeAlterar', -1),
  (1, 'Entidade;Clientes;view', -1), (1, 'Entidade;Clientes;add', -1), (1, 'Entidade;Clientes;edit', -1),
  (1, 'Artigo;Artigos;view', -1), (1, 'Artigo;Artigos;add', -1), (1, 'Artigo;Artigos;edit', -1), (1, 'Artigo;Artigos;PVP', -1),
  (1, 'Armazem;1;view', -1), (1, 'Armazem;1;add', -1), (1, 'Armazem;1;edit', -1),
  (1, 'Armazem;2;view', -1), (1, 'Armazem;2;add', -1), (1, 'Armazem;2;edit', -1),
  (2, 'TesourariaCaixasAbertura', -1), (2, 'TesourariaCaixasFecho', -1), (2, 'ExtractoEmpresa', -1),
  (2, 'Entidade', -1), (2, 'EntidadeNovo', -1), (2, 'EntidadeAlterar', -1),
  (2, 'Artigo;Artigos;view', -1), (2, 'Artigo;Artigos;PVP', -1),
  (2, 'Armazem;1;view', -1), (2, 'Armazem;1;edit', -1), (2, 'Armazem;2;view', -1),
  (3, 'TesourariaCaixasAbertura', -1), (3, 'TesourariaCaixasFecho', -1), (3, 'Entidade', -1), (3, 'EntidadeNovo', -1),
  (3, 'Artigo;Artigos;view', -1), (3, 'Armazem;1;view', -1),
  (3, 'ExtractoEmpresa', 0);

-- ---------------------------------------------------------------- cash registers, rooms, tables
INSERT INTO Caixas (ID, CAIXA, DESCRICAO) VALUES (1, 'Caixa 1', 'Caixa principal (sala)'), (2, 'Bar', 'Caixa do bar');
INSERT INTO SALAS (ID, SALA, DESCRICAO, NivelAutorizacao) VALUES (1, 'Sala Principal', 'Sala interior', 0), (2, 'Esplanada', 'Esplanada exterior', 0);
INSERT INTO MESAS (SALA, MESA, LUGARES, RESERVADA, OCUPADA, Bloqueada, NivelAutorizacao) VALUES
  ('Sala Principal', '1', 4, 0, 0, 0, 0), ('Sala Principal', '2', 4, 0, 0, 0, 0), ('Sala Principal', '3', 2, 0, 0, 0, 0),
  ('Sala Principal', '4', 2, 0, 0, 0, 0), ('Sala Principal', '5', 6, 0, 0, 0, 0), ('Sala Principal', '6', 8, 0, 0, 0, 0),
  ('Esplanada', 'E1', 4, 0, 0, 0, 0), ('Esplanada', 'E2', 4, 0, 0, 0, 0), ('Esplanada', 'E3', 2, 0, 0, 0, 0),
  ('Esplanada', 'E4', 4, 0, 0, -1, 0);

-- ---------------------------------------------------------------- VAT, families, products, prices, stock
INSERT INTO Facturas_IVA_isencao (ID, Descricao, Taxa) VALUES (1, 'IVA 14%', 14), (2, 'IVA 7%', 7), (3, 'IVA 5%', 5), (4, 'Isento', 0);
INSERT INTO PRODUTOS_GRUPOS (ID, NOME, DESCRICAO, UtilizaPOS) VALUES
  (1, 'Bebidas', 'Bebidas', -1), (2, 'Pratos', 'Pratos do dia e grelhados', -1), (3, 'Sobremesas', 'Sobremesas', -1),
  (4, 'Cafetaria', 'Cafetaria', -1), (5, 'Matérias-primas', 'Ingredientes da cozinha', 0);
INSERT INTO PRODUTOS_SUB_GRUPOS (ID, GRUPO_ID, NOME, DESCRICAO) VALUES
  (1, 1, 'Refrigerantes', 'Refrigerantes e sumos'), (2, 1, 'Cervejas', 'Cervejas'), (3, 1, 'Águas', 'Águas'),
  (4, 2, 'Carnes', 'Carnes'), (5, 2, 'Peixes', 'Peixes'), (6, 2, 'Acompanhamentos', 'Acompanhamentos'),
  (7, 3, 'Doces', 'Doces'), (8, 4, 'Cafés', 'Cafés e leites'), (9, 5, 'Talho', 'Carnes cruas');
-- Production routing: ticket printer/monitor 1 = kitchen, 2 = bar (NOME2 names the destination).
INSERT INTO PRODUTOS (ID, CODIGO, NOME, NOME2, Referencias, GRUPO_ID, SUB_GRUPO_ID, IMPOSTO_ID, MOVIMENTA_STOCK, UN1,
  UnidadeBase, UnidadeVenda, UnidadeVendaF, OPCAO_5, OPCAO_7, CodigoBarrasRetalho,
  comanda_1_print, comanda_2_print, comanda_1_monitor, comanda_2_monitor) VALUES
  (1, 'BEB001', 'Coca-Cola 33cl', 'Bar', '', 1, 1, 1, -1, 'UN', 1, 1, 1, 0, -1, '2000000000015', 0, -1, 0, -1),
  (2, 'BEB002', 'Sumo Natural de Laranja', 'Bar', '', 1, 1, 1, 0, 'UN', 1, 1, 1, 0, 0, NULL, 0, -1, 0, -1),
  (3, 'BEB003', 'Cerveja Cuca 33cl', 'Bar', '', 1, 2, 1, -1, 'UN', 1, 1, 1, 0, -1, '2000000000022', 0, -1, 0, -1),
  (4, 'BEB004', 'Água Mineral 0,5L', 'Bar', '', 1, 3, 3, -1, 'UN', 1, 1, 1, 0, 0, '2000000000039', 0, -1, 0, -1),
  (5, 'PRA001', 'Muamba de Galinha', 'Cozinha', '', 2, 4, 1, 0, 'UN', 1, 1, 1, -1, -1, NULL, -1, 0, -1, 0),
  (6, 'PRA002', 'Calulu de Peixe', 'Cozinha', '', 2, 5, 1, 0, 'UN', 1, 1, 1, 0, 0, NULL, -1, 0, -1, 0),
  (7, 'PRA003', 'Bife do Lombo', 'Cozinha', 'Grelha', 2, 4, 1, 0, 'UN', 1, 1, 1, -1, 0, NULL, -1, 0, -1, 0),
  (8, 'ACO001', 'Arroz Branco', 'Cozinha', '', 2, 6, 1, 0, 'UN', 1, 1, 1, 0, 0, NULL, -1, 0, -1, 0),
  (9, 'ACO002', 'Batata Frita', 'Cozinha', '', 2, 6, 1, 0, 'UN', 1, 1, 1, 0, 0, NULL, -1, 0, -1, 0),
  (10, 'ACO003', 'Funge', 'Cozinha', '', 2, 6, 1, 0, 'UN', 1, 1, 1, 0, 0, NULL, -1, 0, -1, 0),
  (11, 'SOB001', 'Mousse de Chocolate', 'Cozinha', '', 3, 7, 1, 0, 'UN', 1, 1, 1, 0, 0, NULL, -1, 0, -1, 0),
  (12, 'CAF001', 'Café Expresso', 'Bar', '', 4, 8, 1, 0, 'UN', 1, 1, 1, 0, -1, NULL, 0, -1, 0, -1),
  (13, 'CAF002', 'Galão', 'Bar', '', 4, 8, 1, 0, 'UN', 1, 1, 1, 0, 0, NULL, 0, -1, 0, -1),
  (14, 'MP001', 'Lombo de Vaca', '', '', 5, 9, 1, -1, 'KG', 1, 1, 1, 0, 0, '2000000000046', 0, 0, 0, 0);
-- Net prices (without VAT) in Kwanzas; the take-away counter keeps the restaurant's prices except the coffee.
INSERT INTO PRODUTOS_PRECOS (PRODUTO_ID, SUB_UNIDADE_ID, PVP1, PVP2, PVP3, DATA_ALTERACAO)
SELECT P.ID, 1, V.column2, 0, 0, strftime('%Y-01-01 00:00:00', 'now', 'localtime')
FROM PRODUTOS AS P INNER JOIN (VALUES ('BEB001', 800), ('BEB002', 1200), ('BEB003', 900), ('BEB004', 400),
  ('PRA001', 6500), ('PRA002', 7000), ('PRA003', 8500), ('ACO001', 800), ('ACO002', 1000), ('ACO003', 1000),
  ('SOB001', 1500), ('CAF001', 300), ('CAF002', 500)) AS V ON V.column1=P.CODIGO;
INSERT INTO PRODUTOS_PRECOS (PRODUTO_ID, SUB_UNIDADE_ID, PVP1, PVP2, PVP3, DATA_ALTERACAO)
VALUES (12, 2, 250, 0, 0, strftime('%Y-01-01 00:00:00', 'now', 'localtime'));
-- Bife do Lombo: side dishes the customer may drop, and the meat it takes from stock.
INSERT INTO PRODUTOS_ASSEMBLAGEM (ArtigoPai, Artigo, Descricao, Quant, PVP_STK, MostrarNoDocumento, MostrarValor, MOVIMENTA_STK, PermiteRemover) VALUES
  ('PRA003', 'ACO001', 'Arroz Branco', 1, 0, -1, 0, 0, -1),
  ('PRA003', 'ACO002', 'Batata Frita', 1, 0, -1, 0, 0, -1),
  ('PRA003', 'MP001', 'Lombo de Vaca', 0.25, 0, 0, 0, -1, 0);
-- Opening stock count on 1 January.
INSERT INTO PRODUTOS_STOCK (SUB_UNIDADE_ID, MOVIMENTO_ID, DATA, P_CODIGO, QUANT, MOTIVO, PVP_STK, DOCITEM_ORIGEM) VALUES
  (1, -1, strftime('%Y-01-01 00:00:00', 'now', 'localtime'), 'BEB001', 48, 'Inventário inicial', 0, ''),
  (1, -1, strftime('%Y-01-01 00:00:00', 'now', 'localtime'), 'BEB003', 96, 'Inventário inicial', 0, ''),
  (1, -1, strftime('%Y-01-01 00:00:00', 'now', 'localtime'), 'BEB004', 60, 'Inventário inicial', 0, ''),
  (1, -1, strftime('%Y-01-01 00:00:00', 'now', 'localtime'), 'MP001', 5, 'Inventário inicial', 0, ''),
  (2, -1, strftime('%Y-01-01 00:00:00', 'now', 'localtime'), 'BEB001', 24, 'Inventário inicial', 0, ''),
  (2, -1, strftime('%Y-01-01 00:00:00', 'now', 'localtime'), 'BEB004', 24, 'Inventário inicial', 0, '');

-- ---------------------------------------------------------------- payment methods, accounts
INSERT INTO CONTAS (ID, UltimoMovimento) VALUES (1, 0), (2, 0);   -- 1 cash drawer, 2 bank account
INSERT INTO PAGAMENTOS_MODO (ID, TIPO, DESCRICAO, Rubrica, ContaCorrente, Banco, BancoID, BancoIDConta, Pagamentos, Recebimentos, PontosValor, Moeda) VALUES
  (1, 'Numerário', 'Numerário (Kwanzas)', 'NU', 0, 0, 0, 1, -1, -1, 0, 'AKZ'),
  (2, 'Multicaixa', 'Cartão Multicaixa (TPA)', 'MB', 0, -1, 1, 2, 0, -1, 0, 'AKZ'),
  (3, 'Conta Corrente', 'A crédito na conta do cliente', 'CC', -1, 0, 0, 0, 0, -1, 0, 'AKZ');

-- ---------------------------------------------------------------- customers and entities
INSERT INTO CLIENTES (ID, CODIGO, NOME, NIF, M_Telefone, M_Email, M_Morada, M_Bairro, M_CP, SaldoActual, LimiteCred, TIPO_CLIENTE, ClienteAnulado) VALUES
  (1, 'C0001', 'Hotel Baía Azul, Lda', '5417000011', '+244222000111', 'compras@baiaazul.example', 'Rua da Missão, 12', 'Ingombota', '', 0, 500000, -1, 0),
  (2, 'C0002', 'Maria da Conceição', '', '+244923000222', '', '', 'Maianga', '', 0, 0, -1, 0),
  (3, 'E0001', 'Seguradora Kianda, SA', '5417000099', '+244222000333', 'sinistros@kianda.example', 'Av. 4 de Fevereiro, 80', 'Baixa', '', 0, 0, 0, 0);
INSERT INTO Clientes_Cartoes_Movimentos (Cliente_ID, Montante) VALUES (2, 150), (2, -30);
