/*
 * Maps a field DataType to the SQL Server column type that DBTable uses when it adds columns.
 * Number becomes DECIMAL(14,4) only when the size equals Field.DataSizeEnum.Double, and INT for
 * any other size. Text and Password return a bare NVARCHAR because GetSQLFieldDefinition appends
 * the length. A type not listed in the switch returns an empty string.
 */
using System;

namespace CyneZo
{
    class DataTypeConverter
    {
        public static string ConvertToSQLName(DataType dataType, int size)
        {
            string sqlName = "";
                switch (dataType)
	            {
		            case DataType.SingleChoice:            
                        sqlName = "INT";
                        break;
		            case DataType.Number:          
                        if (size == (int)Field.DataSizeEnum.Double)
                        {
                            sqlName = "DECIMAL(14,4)";
                        }
                        else 
                        {
                            sqlName = "INT";
                        }
                        break;
                    case DataType.Decimal:
                        sqlName = "DECIMAL(14,4)";
                        break;
                    case DataType.Date:
                    case DataType.Time:
                    case DataType.DateTime:
                        sqlName = "DATETIME";
                        break;
		            case DataType.Memo: 
                    case DataType.MultiChoice:
                    case DataType.HTML:
                        sqlName = "NVARCHAR(MAX)";
                        break;
                    case DataType.Text:
                    case DataType.Password:
                        // No length here; the caller adds " (size)", so a size of 100 ends as
                        // NVARCHAR (100).
                        sqlName = "NVARCHAR";
                        break;
                    case DataType.Currency:
                        sqlName = "MONEY";
                        break;
                    case DataType.Boolean:
                        sqlName = "BIT";
                        break;
	            }
            return sqlName;
        }
    }
}
