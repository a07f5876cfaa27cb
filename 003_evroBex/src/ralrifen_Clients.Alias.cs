// MetierDebit.6.cs names the prepaid card without importing ralrifen_Clients, where it lives.
global using MetierCPCarte = ralrifen_Clients.MetierCPCarte;
