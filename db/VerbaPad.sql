-- VerbaPad database schema (SQL Server): tables and views used by VerbaPadService.

CREATE TABLE Actualiza (
  Versao varchar(50) NULL DEFAULT ''
)
GO
CREATE TABLE Clientes (
  ArreIvaGeral int NULL DEFAULT 0,
  DecIvaGeral int NULL DEFAULT 0,
  Impostos varchar(255) NULL DEFAULT '',
  Codigo varchar(10) NOT NULL PRIMARY KEY,
  ArreIvaLin int NULL DEFAULT 0,
  DecIvaLin int NULL DEFAULT 0,
  Descricao varchar(50) NULL DEFAULT '',
  DescricaoOutra varchar(50) NULL DEFAULT '',
  Diversos int NULL DEFAULT 0,
  Deferencia varchar(20) NULL DEFAULT '',
  Morada varchar(50) NULL DEFAULT '',
  Local varchar(50) NULL DEFAULT '',
  CodPost varchar(10) NULL DEFAULT '',
  FormulaIva int NULL DEFAULT 0,
  CondPag smallint NULL DEFAULT 0,
  PagaComo varchar(1) NULL DEFAULT '',
  Contribuinte varchar(30) NULL DEFAULT '',
  TipoRetencao varchar(3) NULL DEFAULT '',
  MotivoRetencao varchar(60) NULL DEFAULT ''
)
GO
CREATE TABLE Clientes_Reservas (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Cliente text NULL DEFAULT '',
  Data varchar(10) NULL DEFAULT '',
  Hora varchar(5) NULL DEFAULT '',
  Descricao varchar(50) NULL DEFAULT '',
  Contacto varchar(50) NULL DEFAULT '',
  NumPessoas int NULL DEFAULT 0
)
GO
CREATE TABLE DadosTransporte (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Tipo varchar(3) NULL DEFAULT '',
  Numero varchar(8) NULL DEFAULT '',
  Ano varchar(4) NULL DEFAULT '',
  Terceiro varchar(10) NULL DEFAULT '',
  CliFor varchar(1) NULL DEFAULT '',
  Data_Inicio varchar(10) NULL DEFAULT '',
  Hora_Inicio varchar(5) NULL DEFAULT '',
  Data_Fim varchar(10) NULL DEFAULT '',
  Hora_Fim varchar(5) NULL DEFAULT '',
  Data_Recepcao varchar(10) NULL DEFAULT '',
  Data_Entrega varchar(10) NULL DEFAULT '',
  Carga_EntregaID varchar(255) NULL DEFAULT '',
  Carga_ArmazemDescricao varchar(50) NULL DEFAULT '',
  Carga_Localizacao varchar(30) NULL DEFAULT '',
  Carga_CodPostal varchar(10) NULL DEFAULT '',
  Carga_Rua varchar(50) NULL DEFAULT '',
  Carga_Policia varchar(10) NULL DEFAULT '',
  Carga_Morada varchar(50) NULL DEFAULT '',
  Carga_Localidade varchar(50) NULL DEFAULT '',
  Carga_Distrito varchar(50) NULL DEFAULT '',
  Carga_Pais varchar(2) NULL DEFAULT '',
  Descarga_EntregaID varchar(255) NULL DEFAULT '',
  Descarga_ArmazemDescricao varchar(50) NULL DEFAULT '',
  Descarga_Localizacao varchar(30) NULL DEFAULT '',
  Descarga_CodPostal varchar(10) NULL DEFAULT '',
  Descarga_Rua varchar(50) NULL DEFAULT '',
  Descarga_Policia varchar(10) NULL DEFAULT '',
  Descarga_Morada varchar(50) NULL DEFAULT '',
  Descarga_Localidade varchar(50) NULL DEFAULT '',
  Descarga_Distrito varchar(50) NULL DEFAULT '',
  Descarga_Pais varchar(2) NULL DEFAULT '',
  Saft_Afecta varchar(1) NULL DEFAULT ''
)
GO
CREATE TABLE Familias (
  Codigo varchar(10) NOT NULL PRIMARY KEY,
  Descricao varchar(50) NULL DEFAULT ''
)
GO
CREATE TABLE Fornece (
  ArreIvaGeral int NULL DEFAULT 0,
  DecIvaGeral int NULL DEFAULT 0,
  Impostos varchar(255) NULL DEFAULT '',
  Codigo varchar(10) NOT NULL PRIMARY KEY,
  ArreIvaLin int NULL DEFAULT 0,
  DecIvaLin int NULL DEFAULT 0
)
GO
CREATE TABLE HistoricoCopa (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  IdentificaMovPro varchar(50) NULL DEFAULT '',
  JaImprimiu varchar(1) NULL DEFAULT 'N',
  Codigo varchar(15) NULL DEFAULT '',
  Descricao varchar(50) NULL DEFAULT '',
  Quantidade money NULL DEFAULT 0,
  Terceiro varchar(10) NULL DEFAULT '',
  ObsLinha text NULL DEFAULT '',
  Utilizador varchar(2) NULL DEFAULT '',
  DataSys datetime NULL,
  Anulacao varchar(1) NULL DEFAULT 'N',
  Confirmado varchar(1) NULL DEFAULT 'N'
)
GO
CREATE TABLE ImpostosMovProduto (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Tipo varchar(3) NULL DEFAULT '',
  Numero varchar(8) NULL DEFAULT '',
  Ano varchar(4) NULL DEFAULT '',
  CliFor varchar(3) NULL DEFAULT '',
  Terceiro varchar(10) NULL DEFAULT '',
  Produto varchar(15) NULL DEFAULT '',
  Identifica varchar(50) NULL DEFAULT '',
  CodigoImposto varchar(10) NULL DEFAULT '',
  ValorUnitario money NULL DEFAULT 0,
  Factor1 money NULL DEFAULT 0,
  Factor2 money NULL DEFAULT 0,
  Factor3 money NULL DEFAULT 0,
  Incidencia money NULL DEFAULT 0,
  Imposto money NULL DEFAULT 0,
  ValorIVA money NULL DEFAULT 0,
  TaxaIVA money NULL DEFAULT 0,
  TabIVA varchar(2) NULL DEFAULT '',
  Processa varchar(1) NULL DEFAULT '',
  Act_UPC varchar(1) NULL DEFAULT '',
  Utilizador varchar(2) NULL DEFAULT '',
  DataSys datetime NULL,
  Estado varchar(1) NULL DEFAULT '',
  Estado_DataSys datetime NULL,
  Estado_Utilizador varchar(2) NULL DEFAULT '',
  Estado_Motivo varchar(255) NULL DEFAULT '',
  MotivoIseIva varchar(3) NULL DEFAULT ''
)
GO
CREATE TABLE ImpostosMovTerceiro (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Tipo varchar(3) NULL DEFAULT '',
  Numero varchar(8) NULL DEFAULT '',
  Ano varchar(4) NULL DEFAULT '',
  CliFor varchar(1) NULL DEFAULT '',
  Terceiro varchar(10) NULL DEFAULT '',
  CodigoImposto varchar(20) NULL DEFAULT '',
  Incidencia money NULL DEFAULT 0,
  Imposto money NULL DEFAULT 0,
  TabIva1 varchar(3) NULL DEFAULT '',
  TabIva2 varchar(3) NULL DEFAULT '',
  TabIva3 varchar(3) NULL DEFAULT '',
  TabIva4 varchar(3) NULL DEFAULT '',
  TaxaIva1 money NULL DEFAULT 0,
  TaxaIva2 money NULL DEFAULT 0,
  TaxaIva3 money NULL DEFAULT 0,
  TaxaIva4 money NULL DEFAULT 0,
  IncidIva1 money NULL DEFAULT 0,
  IncidIva2 money NULL DEFAULT 0,
  IncidIva3 money NULL DEFAULT 0,
  IncidIva4 money NULL DEFAULT 0,
  ValIva1 money NULL DEFAULT 0,
  ValIva2 money NULL DEFAULT 0,
  ValIva3 money NULL DEFAULT 0,
  ValIva4 money NULL DEFAULT 0,
  ValorIva money NULL DEFAULT 0,
  DataSys datetime NULL,
  Utilizador varchar(2) NULL DEFAULT '',
  Estado varchar(1) NULL DEFAULT '',
  Estado_DataSys datetime NULL,
  Estado_Utilizador varchar(2) NULL DEFAULT '',
  Estado_Motivo varchar(255) NULL DEFAULT ''
)
GO
CREATE TABLE lockfaccli (
  tmp int NULL DEFAULT 0
)
GO
CREATE TABLE MovCaixa (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Caixa varchar(2) NULL DEFAULT '',
  Data varchar(10) NULL DEFAULT '',
  Tipo varchar(3) NULL DEFAULT '',
  Numero varchar(8) NULL DEFAULT '',
  Ano varchar(4) NULL DEFAULT '',
  PagaComo varchar(1) NULL DEFAULT '',
  Cambio varchar(1) NULL DEFAULT '',
  Observa text NULL DEFAULT '',
  Valor1 money NULL DEFAULT 0,
  Valor2 money NULL DEFAULT 0,
  Valor3 money NULL DEFAULT 0,
  Valor4 money NULL DEFAULT 0,
  Desconto1 money NULL DEFAULT 0,
  Desconto2 money NULL DEFAULT 0,
  Desconto3 money NULL DEFAULT 0,
  ValIva1 money NULL DEFAULT 0,
  ValIva2 money NULL DEFAULT 0,
  ValIva3 money NULL DEFAULT 0,
  ValIva4 money NULL DEFAULT 0,
  TaxIva1 money NULL DEFAULT 0,
  TaxIva2 money NULL DEFAULT 0,
  TaxIva3 money NULL DEFAULT 0,
  TaxIva4 money NULL DEFAULT 0,
  Afecta varchar(2) NULL DEFAULT '',
  ValorTotal money NULL DEFAULT 0,
  Utilizador varchar(2) NULL DEFAULT '',
  DataSys datetime NULL,
  Desconto4 money NULL DEFAULT 0,
  Tabiva1 varchar(2) NULL DEFAULT '',
  Tabiva2 varchar(2) NULL DEFAULT '',
  Tabiva3 varchar(2) NULL DEFAULT '',
  Tabiva4 varchar(2) NULL DEFAULT '',
  ValCambio money NULL DEFAULT 0,
  NomeEntidade varchar(50) NULL DEFAULT '',
  IvaIntra1 money NULL DEFAULT 0,
  IvaIntra2 money NULL DEFAULT 0,
  IvaIntra3 money NULL DEFAULT 0,
  IvaIntra4 money NULL DEFAULT 0,
  Hora varchar(5) NULL DEFAULT '',
  HoraSys varchar(8) NULL DEFAULT '',
  Estado varchar(1) NULL DEFAULT '',
  Estado_DataSys datetime NULL,
  Estado_Utilizador varchar(2) NULL DEFAULT '',
  Estado_Motivo varchar(255) NULL DEFAULT '',
  IdentificaMovBanco varchar(50) NULL DEFAULT ''
)
GO
CREATE TABLE MovCliente (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Codigo varchar(10) NULL DEFAULT '',
  Descricao varchar(50) NULL DEFAULT '',
  Morada varchar(50) NULL DEFAULT '',
  Local varchar(50) NULL DEFAULT '',
  CodPostal varchar(10) NULL DEFAULT '',
  Deferencia varchar(20) NULL DEFAULT '',
  Contribuinte varchar(30) NULL DEFAULT '',
  Data varchar(10) NULL DEFAULT '',
  Tipo varchar(3) NULL DEFAULT '',
  Numero varchar(8) NULL DEFAULT '',
  Ano varchar(4) NULL DEFAULT '',
  Vendedor varchar(2) NULL DEFAULT '',
  CondPag smallint NULL DEFAULT 0,
  DataVenc varchar(10) NULL DEFAULT '',
  DescFinPer money NULL DEFAULT 0,
  DescFinVal money NULL DEFAULT 0,
  Valor money NULL DEFAULT 0,
  Iva money NULL DEFAULT 0,
  TotalDoc money NULL DEFAULT 0,
  SaldoDoc money NULL DEFAULT 0,
  Entregou money NULL DEFAULT 0,
  Afecta varchar(2) NULL DEFAULT '',
  Modulo varchar(2) NULL DEFAULT '',
  PagaComo varchar(1) NULL DEFAULT '',
  Valor1 money NULL DEFAULT 0,
  Valor2 money NULL DEFAULT 0,
  Valor3 money NULL DEFAULT 0,
  Valor4 money NULL DEFAULT 0,
  Desconto1 money NULL DEFAULT 0,
  Desconto2 money NULL DEFAULT 0,
  Desconto3 money NULL DEFAULT 0,
  Desconto4 money NULL DEFAULT 0,
  ValIva1 money NULL DEFAULT 0,
  ValIva2 money NULL DEFAULT 0,
  ValIva3 money NULL DEFAULT 0,
  ValIva4 money NULL DEFAULT 0,
  TaxIva1 money NULL DEFAULT 0,
  TaxIva2 money NULL DEFAULT 0,
  TaxIva3 money NULL DEFAULT 0,
  TaxIva4 money NULL DEFAULT 0,
  Tabiva1 varchar(2) NULL DEFAULT '',
  Tabiva2 varchar(2) NULL DEFAULT '',
  Tabiva3 varchar(2) NULL DEFAULT '',
  Tabiva4 varchar(2) NULL DEFAULT '',
  ObservaExt varchar(30) NULL DEFAULT '',
  Observa text NULL DEFAULT '',
  Cambio varchar(1) NULL DEFAULT '',
  ValCambio money NULL DEFAULT 0,
  Utilizador varchar(2) NULL DEFAULT '',
  DataSys datetime NULL,
  Desconto money NULL DEFAULT 0,
  Carga varchar(70) NULL DEFAULT '',
  Descarga varchar(70) NULL DEFAULT '',
  Portes money NULL DEFAULT 0,
  DataVencComb varchar(10) NULL DEFAULT '',
  ObsVencComb text NULL DEFAULT '',
  Matricula varchar(30) NULL DEFAULT '',
  IncidIRS money NULL DEFAULT 0,
  ValorIRS money NULL DEFAULT 0,
  Caixa varchar(2) NULL DEFAULT '',
  IvaIntra1 money NULL DEFAULT 0,
  IvaIntra2 money NULL DEFAULT 0,
  IvaIntra3 money NULL DEFAULT 0,
  IvaIntra4 money NULL DEFAULT 0,
  CodigoMorada varchar(3) NULL DEFAULT '',
  Expedicao varchar(3) NULL DEFAULT '',
  Pais varchar(5) NULL DEFAULT '',
  DescontoPP money NULL DEFAULT 0,
  DescontoFinanceiroPerc money NULL DEFAULT 0,
  DescontoFinanceiro money NULL DEFAULT 0,
  Hash text NULL DEFAULT '',
  HashControl smallint NULL DEFAULT 0,
  NotaCertificacao varchar(100) NULL DEFAULT '',
  VersaoApp varchar(50) NULL DEFAULT '',
  Hash_Jalridor text NULL DEFAULT '',
  ValorVencComb money NULL DEFAULT 0,
  NumeroRecuperado varchar(10) NULL DEFAULT '',
  SerieRecuperado varchar(3) NULL DEFAULT '',
  CustomerID varchar(10) NULL DEFAULT '',
  TabIva1MotivoIse varchar(60) NULL DEFAULT '',
  TabIva2MotivoIse varchar(60) NULL DEFAULT '',
  TabIva3MotivoIse varchar(60) NULL DEFAULT '',
  TabIva4MotivoIse varchar(60) NULL DEFAULT '',
  SujeitoPassivo smallint NULL DEFAULT 0,
  Atribuicoes varchar(50) NULL DEFAULT '',
  AT_Enviou int NULL DEFAULT 0,
  AT_RetError int NULL DEFAULT 0,
  AT_RetMsg varchar(255) NULL DEFAULT '',
  FormCaption text NULL DEFAULT '',
  TipoRetencao varchar(3) NULL DEFAULT '',
  MotivoRetencao varchar(60) NULL DEFAULT '',
  ATDocCodeID varchar(255) NULL DEFAULT '',
  Cae varchar(5) NULL DEFAULT '',
  ModeloFact varchar(50) NULL DEFAULT '',
  ModeloFactDocID varchar(50) NULL DEFAULT '',
  SAFT_IvaIseRegiao varchar(5) NULL DEFAULT '',
  IvaCaixa_DataVenc varchar(10) NULL DEFAULT '',
  CtrlTFS int NULL DEFAULT 0,
  Estado varchar(1) NULL DEFAULT '',
  Estado_DataSys datetime NULL,
  Estado_Utilizador varchar(2) NULL DEFAULT '',
  Estado_Motivo varchar(255) NULL DEFAULT '',
  ReferenciaMB varchar(50) NULL DEFAULT '',
  DataPrint varchar(20) NULL DEFAULT '',
  TotalDocPrint money NULL DEFAULT 0,
  SAFT_MovementComments varchar(255) NULL DEFAULT '',
  TipoMovClassifica varchar(5) NULL DEFAULT ''
)
GO
CREATE TABLE MovProduto (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Codigo varchar(15) NULL DEFAULT '',
  Descricao varchar(50) NULL DEFAULT '',
  Tipo varchar(3) NULL DEFAULT '',
  Numero varchar(8) NULL DEFAULT '',
  Ano varchar(4) NULL DEFAULT '',
  Data varchar(10) NULL DEFAULT '',
  Preco money NULL DEFAULT 0,
  QuantNormal money NULL DEFAULT 0,
  IvaTabela varchar(2) NULL DEFAULT '',
  IvaTaxa money NULL DEFAULT 0,
  ValorIva money NULL DEFAULT 0,
  DescontoPer1 money NULL DEFAULT 0,
  DescontoPer2 money NULL DEFAULT 0,
  DescontoPer3 money NULL DEFAULT 0,
  DescontoPerGeral money NULL DEFAULT 0,
  ValDescontoGeral money NULL DEFAULT 0,
  ValDesconto1 money NULL DEFAULT 0,
  ValDesconto2 money NULL DEFAULT 0,
  ValDesconto3 money NULL DEFAULT 0,
  TotalDesconto money NULL DEFAULT 0,
  ValDespesa money NULL DEFAULT 0,
  DespesaPer money NULL DEFAULT 0,
  PVPAplicado varchar(1) NULL DEFAULT '',
  PrecoAplicado money NULL DEFAULT 0,
  PMCusto money NULL DEFAULT 0,
  UPCompra money NULL DEFAULT 0,
  UPCusto money NULL DEFAULT 0,
  Portes money NULL DEFAULT 0,
  Terceiro varchar(10) NULL DEFAULT '',
  CliFor varchar(1) NULL DEFAULT '',
  Unidade varchar(3) NULL DEFAULT '',
  Vendedor varchar(2) NULL DEFAULT '',
  AfectaCli varchar(2) NULL DEFAULT '',
  AfectaFor varchar(2) NULL DEFAULT '',
  AfectaStk varchar(2) NULL DEFAULT '',
  Caixa varchar(2) NULL DEFAULT '',
  Aplic varchar(2) NULL DEFAULT '',
  TipoGuia varchar(3) NULL DEFAULT '',
  NumGuia varchar(8) NULL DEFAULT '',
  DataGuia varchar(10) NULL DEFAULT '',
  ObsLinha text NULL DEFAULT '',
  Fechado varchar(1) NULL DEFAULT '',
  ProdDiversos varchar(1) NULL DEFAULT '',
  Localizacao varchar(5) NULL DEFAULT '',
  Cambio varchar(1) NULL DEFAULT '',
  ValCambio money NULL DEFAULT 0,
  Sinal smallint NULL DEFAULT 0,
  Utilizador varchar(2) NULL DEFAULT '',
  DataSys datetime NULL,
  NumOrdemGuias varchar(8) NULL DEFAULT '',
  QtyBase money NULL DEFAULT 0,
  ValorIliq money NULL DEFAULT 0,
  TaxaIRS money NULL DEFAULT 0,
  IncidIRS money NULL DEFAULT 0,
  ValorIRS money NULL DEFAULT 0,
  SelecFecha smallint NULL DEFAULT 0,
  Identifica varchar(50) NULL DEFAULT '',
  CalculoFacturaDesconto money NULL DEFAULT 0,
  Promocao varchar(2) NULL DEFAULT '',
  IvaCustos_Taxa money NULL DEFAULT 0,
  IvaCustos_Valor money NULL DEFAULT 0,
  IdentificaRelacionado varchar(50) NULL DEFAULT '',
  Hora varchar(8) NULL DEFAULT '',
  ChaveDevolucao varchar(20) NULL DEFAULT '',
  RestDataPedido varchar(10) NULL DEFAULT '',
  RestHoraPedido varchar(5) NULL DEFAULT '',
  RestNumeroPedido varchar(10) NULL DEFAULT '',
  GuiaRef varchar(50) NULL DEFAULT '',
  Estado varchar(1) NULL DEFAULT '',
  Estado_DataSys datetime NULL,
  Estado_Utilizador varchar(2) NULL DEFAULT '',
  Estado_Motivo varchar(255) NULL DEFAULT '',
  Ref0 varchar(50) NULL DEFAULT '',
  Ref1 varchar(50) NULL DEFAULT '',
  EntradaSaida varchar(1) NULL DEFAULT '',
  CodigoBarras varchar(50) NULL DEFAULT '',
  NumPontosTroca int NULL DEFAULT 0,
  HoraPontos varchar(5) NULL DEFAULT '',
  IDLinhaEnc varchar(50) NULL DEFAULT '',
  IDEnc varchar(50) NULL DEFAULT '',
  OutUniCod varchar(3) NULL DEFAULT '',
  OutUniQuant money NULL DEFAULT 0,
  IdentificaProPrinc varchar(50) NULL DEFAULT '',
  LancadoObs smallint NULL DEFAULT 0,
  DataDisposicao varchar(10) NULL DEFAULT '',
  RefDtValidade varchar(50) NULL DEFAULT '',
  FitoFarmaceutico_Aplicador varchar(50) NULL DEFAULT ''
)
GO
CREATE TABLE MovProduto_Ligacoes (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Origem_Identifica varchar(50) NULL DEFAULT '',
  Destino_Identifica varchar(50) NULL DEFAULT ''
)
GO
CREATE TABLE MovProdutoOutrosDados (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Tipo varchar(3) NULL DEFAULT '',
  Numero varchar(8) NULL DEFAULT '',
  Ano varchar(4) NULL DEFAULT '',
  IdentificaMP varchar(50) NULL DEFAULT '',
  SAFT_SerialNumber text NULL DEFAULT '',
  SAFT_ArcNo text NULL DEFAULT '',
  SAFT_Reason varchar(50) NULL DEFAULT '',
  Utilizador varchar(2) NULL DEFAULT '',
  DataSys datetime NULL,
  Identifica varchar(50) NULL DEFAULT ''
)
GO
CREATE TABLE ParamGeral (
  LocalidadeEmpresa varchar(50) NULL DEFAULT '',
  CodPostEmpresa varchar(10) NULL DEFAULT '',
  RuaEmpresa varchar(50) NULL DEFAULT '',
  PoliciaEmpresa varchar(10) NULL DEFAULT '',
  MoradaEmpresa varchar(50) NULL DEFAULT '',
  DistritoEmpresa varchar(50) NULL DEFAULT '',
  PaisEmpresa varchar(2) NULL DEFAULT '',
  Carga_ArmazemDescricao varchar(50) NULL DEFAULT '',
  Carga_Localizacao varchar(30) NULL DEFAULT '',
  CasaDec int NULL DEFAULT 0,
  CasaDecPreco int NULL DEFAULT 0,
  CambioDef varchar(1) NULL DEFAULT '',
  LocalCarga varchar(60) NULL DEFAULT '',
  LocalDescarga varchar(60) NULL DEFAULT '',
  Saft_IvaIseRegiao varchar(5) NULL DEFAULT '',
  CAE varchar(5) NULL DEFAULT '',
  VersaoChave int NULL DEFAULT 1,
  NumCertificado varchar(10) NULL DEFAULT ''
)
GO
CREATE TABLE Printers (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Empresa varchar(4) NULL DEFAULT '',
  MachineName varchar(128) NULL DEFAULT '',
  DefaultPrt int NULL DEFAULT 0,
  PrinterName varchar(128) NULL DEFAULT ''
)
GO
CREATE TABLE Produtos (
  Codigo varchar(15) NOT NULL PRIMARY KEY,
  Descricao varchar(50) NULL DEFAULT '',
  Familia varchar(10) NULL DEFAULT '',
  Unidade varchar(3) NULL DEFAULT '',
  PV1 money NULL DEFAULT 0,
  PV2 money NULL DEFAULT 0,
  PV3 money NULL DEFAULT 0,
  PV4 money NULL DEFAULT 0,
  IvaTabVenda varchar(2) NULL DEFAULT '',
  CtrlExistencia int NULL DEFAULT 0,
  Imagem image NULL
)
GO
CREATE TABLE ProdutosComponentes (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Produto varchar(15) NULL DEFAULT '',
  Componente varchar(15) NULL DEFAULT '',
  Quantidade money NULL DEFAULT 0
)
GO
CREATE TABLE ProdutosImpostos (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Produto varchar(15) NULL DEFAULT '',
  Codigo varchar(10) NULL DEFAULT '',
  ValorUnitario money NULL DEFAULT 0,
  Factor1 money NULL DEFAULT 0,
  Factor2 money NULL DEFAULT 0,
  Factor3 money NULL DEFAULT 0,
  Incid_Iliquido int NULL DEFAULT 0,
  Incid_Desconto int NULL DEFAULT 0,
  ValorResulSujeitoIVA int NULL DEFAULT 0,
  CalculaPrecoZero int NULL DEFAULT 0,
  ConvertePV1 money NULL DEFAULT 0,
  ConvertePV2 money NULL DEFAULT 0,
  ConvertePV3 money NULL DEFAULT 0,
  ConvertePV4 money NULL DEFAULT 0,
  MotivoIseIva varchar(3) NULL DEFAULT ''
)
GO
CREATE TABLE Rest_TempDescCli (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Utilizador varchar(2) NULL DEFAULT '',
  Cliente varchar(10) NULL DEFAULT '',
  DescMesa varchar(50) NULL DEFAULT ''
)
GO
CREATE TABLE TabIva (
  MotivoIseIva varchar(60) NULL DEFAULT '',
  Codigo varchar(2) NOT NULL PRIMARY KEY,
  Incluido int NULL DEFAULT 0,
  Taxa money NULL DEFAULT 0
)
GO
CREATE TABLE TabIva_Alteracoes (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  CodigoIVA varchar(2) NULL DEFAULT '',
  DataExecucao varchar(10) NULL DEFAULT '',
  JaExecutado int NULL DEFAULT 0,
  ActualizaDocAberto_FC int NULL DEFAULT 0
)
GO
CREATE TABLE TabIva_AlteracoesProdutos (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Produto varchar(15) NULL DEFAULT '',
  IvaTabVendaAnt varchar(2) NULL DEFAULT '',
  DataExecucao varchar(10) NULL DEFAULT '',
  JaExecutado int NULL DEFAULT 0
)
GO
CREATE TABLE TabMotivosIseIva (
  Codigo varchar(60) NOT NULL PRIMARY KEY,
  Mencao varchar(255) NULL DEFAULT ''
)
GO
CREATE TABLE TabPostal (
  Codigo varchar(10) NOT NULL PRIMARY KEY,
  Descricao varchar(50) NULL DEFAULT ''
)
GO
CREATE TABLE TabTipoMov (
  Modulo varchar(2) NULL DEFAULT '',
  AfectaCli varchar(2) NULL DEFAULT '',
  AfectaCaixa varchar(2) NULL DEFAULT '',
  AfectaBan varchar(2) NULL DEFAULT '',
  AfectaStk varchar(2) NULL DEFAULT '',
  TipoMovClassifica varchar(5) NULL DEFAULT '',
  Codigo varchar(3) NOT NULL PRIMARY KEY,
  Descricao varchar(50) NULL DEFAULT '',
  UltimoNumero int NULL DEFAULT 0
)
GO
CREATE TABLE TabVendedor (
  Codigo varchar(2) NOT NULL PRIMARY KEY,
  Descricao varchar(50) NULL DEFAULT ''
)
GO
CREATE TABLE UtilConfGeral (
  Caixa varchar(2) NULL DEFAULT '',
  Utilizador varchar(2) NOT NULL PRIMARY KEY,
  Reserva_CtrlHora int NULL DEFAULT 0,
  ClientesDiv varchar(8000) NULL DEFAULT '',
  Rest_NaoAltAposTalao int NULL DEFAULT 0,
  GuiaTransp varchar(3) NULL DEFAULT '',
  PermiteDocZero int NULL DEFAULT 0,
  Pin varchar(4) NULL DEFAULT '',
  Vendedor varchar(2) NULL DEFAULT ''
)
GO
CREATE TABLE Utilizador (
  Password varchar(255) NULL DEFAULT '',
  Login varchar(128) NULL DEFAULT ''
)
GO
CREATE TABLE VerbaPadDocs (
  NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  MachineName varchar(128) NULL DEFAULT '',
  Printer varchar(128) NULL DEFAULT '',
  Utilizador varchar(2) NULL DEFAULT '',
  Tipo varchar(3) NULL DEFAULT '',
  Numero varchar(8) NULL DEFAULT '',
  Ano varchar(4) NULL DEFAULT ''
)
GO
CREATE VIEW v_DocAbertoMovPro AS SELECT Terceiro, CliFor, Utilizador FROM MovProduto WHERE Fechado = 'N'
GO
CREATE VIEW v_ProdutosCtrlExistencia AS SELECT Codigo, CtrlExistencia FROM Produtos
GO
CREATE VIEW v_TabPostal AS SELECT Codigo, Descricao FROM TabPostal
GO
INSERT INTO lockfaccli (tmp) VALUES (0)
GO
