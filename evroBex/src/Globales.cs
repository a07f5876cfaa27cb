// Noms que les fichiers de la vente emploient sans pouvoir les importer eux-mêmes.

// MetierDebit.cs déclare un ParamsControl.IParamsValues avec seulement « using TemplateObjet; ».
global using ParamsControl = TemplateObjet.ParamsControl;

// MetierDebit.Lignes.cs importe les deux espaces QueVeuxTu et emploie TAction seul : c'est celui de la gestion de
// stock ; QueVeuxTu.TAction désigne toujours celui d'evroBex.
global using TAction = ralrifen_GestionStock.QueVeuxTu.TAction;

// MetierDebit.RefEtDetVte.cs emploie la carte prépayée sans importer ralrifen_Clients, où elle est.
global using MetierCPCarte = ralrifen_Clients.MetierCPCarte;
