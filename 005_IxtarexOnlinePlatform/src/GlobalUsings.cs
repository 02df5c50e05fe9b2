global using Ixtarex.Logs;
