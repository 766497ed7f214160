select name from sysobjects where xtype='U'
