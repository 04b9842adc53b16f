using System;
using System.Linq;
using System.Data;

namespace CORE.Encryption.Extensions
{
    public static class AESDataTableExtensions
    {

        /// <summary>
        /// Produce a new AES decrypted DataTable where every DataColumn value is decrypted by the AES algorithm, given the specified key.
        /// The IV column specified will not be decrypted, and needs to be known prior to calling this function.
        /// </summary>
        /// <param name="data">The <see cref="DataTable"/> to be decrypted.</param>
        /// <param name="ivColumnName">The name of the IV DataColumn, or add the IV column if it does not exist.</param>
        /// <param name="key">The AES Key used to encrypt. Convertable to a string.</param>
        /// <returns>A decrypted <see cref="DataTable"/></returns>
        public static DataTable AESDecrypt(this DataTable data, string ivColumnName, object key)
        {
            if (data != null && data.Rows.Count > 0 && data.Columns.Contains(ivColumnName))
            {
                DataTable dtReturn = new DataTable();
                foreach (DataColumn dc in data.Columns)
                {
                    dtReturn.Columns.Add(dc.ColumnName);
                }
                foreach (DataRow drow in data.Rows)
                {
                    DataRow drowReturnTable = dtReturn.NewRow();
                    foreach (DataColumn dcol in data.Columns)
                    {
                        if (dcol.ColumnName.ToLower() != ivColumnName.ToLower() && (drow[dcol] != DBNull.Value && !string.IsNullOrWhiteSpace(drow[dcol].ToString())))
                        {
                            drowReturnTable[dcol.ColumnName] = AES.DecryptToType<string>(drow[dcol], key, drow[ivColumnName]);
                        }
                        else
                        {
                            drowReturnTable[dcol.ColumnName] = drow[dcol];
                        }
                    }
                    dtReturn.Rows.Add(drowReturnTable);
                }
                return dtReturn;
            }
            else
            {
                return data;
            }
        }

        /// <summary>
        /// Produce a new AES decrypted DataTable where every DataColumn value is decrypted, except for the ignored columns, by the AES algorithm, given the specified key.
        /// The IV column specified will not be decrypted, and needs to be known prior to calling this function.
        /// </summary>
        /// <param name="data">The <see cref="DataTable"/> to be decrypted.</param>
        /// <param name="ivColumnName">The name of the IV DataColumn, or add the IV column if it does not exist.</param>
        /// <param name="key">The AES Key used to encrypt. Convertable to a string.</param>
        /// <param name="ignoreColumns">DataColumns to not be encrypted. Columns must exist in the supplied <see cref="DataTable"/> object.</param>
        /// <returns>A decrypted <see cref="DataTable"/></returns>
        public static DataTable AESDecryptIgnore(this DataTable data, string ivColumnName, object key, params string[] ignoreColumns)
        {
            if (data != null && data.Rows.Count > 0 && data.Columns.Contains(ivColumnName))
            {
                foreach (string scol in ignoreColumns)
                {
                    if (!data.Columns.Contains(scol))
                    {
                        throw new ArgumentException("A column in the ignoreColumns does not exist in the supplied DataTable.");
                    }
                }
                DataTable dtReturn = new DataTable();
                foreach (DataColumn dc in data.Columns)
                {
                    dtReturn.Columns.Add(dc.ColumnName);
                }
                foreach (DataRow drow in data.Rows)
                {
                    DataRow drowReturnTable = dtReturn.NewRow();
                    foreach (DataColumn dcol in data.Columns)
                    {
                        if (dcol.ColumnName.ToLower() != ivColumnName.ToLower() && (drow[dcol] != DBNull.Value && !string.IsNullOrWhiteSpace(drow[dcol].ToString())) && (ignoreColumns == null || ignoreColumns.Length == 0 || !ignoreColumns.Contains(dcol.ColumnName, StringComparer.OrdinalIgnoreCase)))
                        {
                            drowReturnTable[dcol.ColumnName] = AES.DecryptToType<string>(drow[dcol], key, drow[ivColumnName]);
                        }
                        else
                        {
                            drowReturnTable[dcol.ColumnName] = drow[dcol];
                        }
                    }
                    dtReturn.Rows.Add(drowReturnTable);
                }
                return dtReturn;
            }
            else
            {
                return data;
            }
        }

        /// <summary>
        /// Produce a new AES decrypted DataTable where only the DataColumn values are specified are decrypted by the AES algorithm, given the specified key.
        /// The IV column specified will not be decrypted, and needs to be known prior to calling this function.
        /// </summary>
        /// <param name="data">The <see cref="DataTable"/> to be decrypted.</param>
        /// <param name="ivColumnName">The name of the IV DataColumn, or add the IV column if it does not exist.</param>
        /// <param name="key">The AES Key used to encrypt. Convertable to a string.</param>
        /// <param name="onlyColumns">DataColumns to be encrypted. Columns must exist in the supplied <see cref="DataTable"/> object.</param>
        /// <returns>A decrypted <see cref="DataTable"/></returns>
        public static DataTable AESDecryptOnly(this DataTable data, string ivColumnName, object key, params string[] onlyColumns)
        {
            if (data != null && data.Rows.Count > 0 && data.Columns.Contains(ivColumnName) && onlyColumns != null && onlyColumns.Length > 0)
            {
                foreach (string scol in onlyColumns)
                {
                    if (!data.Columns.Contains(scol))
                    {
                        throw new ArgumentException("A column in the onlyColumns does not exist in the supplied DataTable.");
                    }
                }
                DataTable dtReturn = new DataTable();
                foreach (DataColumn dc in data.Columns)
                {
                    dtReturn.Columns.Add(dc.ColumnName);
                }
                foreach (DataRow drow in data.Rows)
                {
                    DataRow drowReturnTable = dtReturn.NewRow();
                    foreach (DataColumn dcol in data.Columns)
                    {
                        if (dcol.ColumnName.ToLower() != ivColumnName.ToLower() && (drow[dcol] != DBNull.Value && !string.IsNullOrWhiteSpace(drow[dcol].ToString())) && (onlyColumns.Contains(dcol.ColumnName, StringComparer.OrdinalIgnoreCase)))
                        {
                            drowReturnTable[dcol.ColumnName] = AES.DecryptToType<string>(drow[dcol], key, drow[ivColumnName]);
                        }
                        else
                        {
                            drowReturnTable[dcol.ColumnName] = drow[dcol];
                        }
                    }
                    dtReturn.Rows.Add(drowReturnTable);
                }
                return dtReturn;
            }
            else
            {
                return data;
            }
        }

        /// <summary>
        /// Produce a new AES encrypted DataTable where every DataColumn value is encrypted by the AES algorithm, given the specified key.
        /// The IV column specified will not be encrypted, but will now contain a generated IV string value which will be needed to decrypt any value
        /// in any DataColumn within the new DataTable returned.
        /// </summary>
        /// <param name="data">The <see cref="DataTable"/> to be encrypted.</param>
        /// <param name="ivColumnName">The name of the IV DataColumn. This function will add the IV column if it does not exist.</param>
        /// <param name="key">The AES Key used to encrypt. Convertable to a string.</param>
        /// <returns>A new Encrypted <see cref="DataTable"/></returns>
        public static DataTable AESEncrypt(this DataTable data, string ivColumnName, object key)
        {
            if (data != null && data.Rows.Count > 0)
            {
                if (!data.Columns.Contains(ivColumnName))
                {
                    data.Columns.Add(ivColumnName);
                }
                DataTable dtReturn = new DataTable();
                foreach (DataColumn dc in data.Columns)
                {
                    dtReturn.Columns.Add(dc.ColumnName);
                }
                foreach (DataRow drow in data.Rows)
                {
                    string sNewIV = AES.CreateStringIV();
                    DataRow drowReturnTable = dtReturn.NewRow();
                    foreach (DataColumn dcol in data.Columns)
                    {
                        //If IV Column, set to new IV.
                        if (dcol.ColumnName.ToLower() == ivColumnName.ToLower())
                        {
                            drowReturnTable[dcol.ColumnName] = sNewIV;
                        }
                        //If Not DBNull or not empty string value, encrypt.
                        else if (drow[dcol] != DBNull.Value && !string.IsNullOrWhiteSpace(drow[dcol].ToString()))
                        {
                            drowReturnTable[dcol.ColumnName] = AES.EncryptToString(drow[dcol].ToString(), key, sNewIV);
                        }
                        else
                        {
                            drowReturnTable[dcol.ColumnName] = drow[dcol];
                        }
                    }
                    dtReturn.Rows.Add(drowReturnTable);
                }
                return dtReturn;
            }
            else
            {
                return data;
            }
        }

        /// <summary>
        /// Produce a new AES encrypted DataTable where every DataColumn value is encrypted, except for the ignored columns, by the AES algorithm, given the specified key.
        /// The IV column specified will not be encrypted, but will now contain a generated IV string value which will be needed to decrypt any value
        /// in any DataColumn within the new DataTable returned.
        /// </summary>
        /// <param name="data">The <see cref="DataTable"/> to be encrypted.</param>
        /// <param name="ivColumnName">The name of the IV DataColumn. This function will add the IV column if it does not exist.</param>
        /// <param name="key">The AES Key used to encrypt. Convertable to a string.</param>
        /// <param name="ignoreColumns">DataColumns to not be encrypted. Columns must exist in the supplied <see cref="DataTable"/> object.</param>
        /// <returns>A new Encrypted <see cref="DataTable"/></returns>
        public static DataTable AESEncryptIgnore(this DataTable data, string ivColumnName, object key, params string[] ignoreColumns)
        {
            if (data != null && data.Rows.Count > 0)
            {
                foreach (string scol in ignoreColumns)
                {
                    if (!data.Columns.Contains(scol))
                    {
                        throw new ArgumentException("A column in the ignoreColumns does not exist in the supplied DataTable.");
                    }
                }
                if (!data.Columns.Contains(ivColumnName))
                {
                    data.Columns.Add(ivColumnName);
                }
                DataTable dtReturn = new DataTable();
                foreach (DataColumn dc in data.Columns)
                {
                    dtReturn.Columns.Add(dc.ColumnName);
                }
                foreach (DataRow drow in data.Rows)
                {
                    string sNewIV = AES.CreateStringIV();
                    DataRow drowReturnTable = dtReturn.NewRow();
                    foreach (DataColumn dcol in data.Columns)
                    {
                        //If IV Column, set to new IV.
                        if (dcol.ColumnName.ToLower() == ivColumnName.ToLower())
                        {
                            drowReturnTable[dcol.ColumnName] = sNewIV;
                        }
                        //If Not DBNull or not empty string value, encrypt.
                        else if (drow[dcol] != DBNull.Value && !string.IsNullOrWhiteSpace(drow[dcol].ToString()) && (ignoreColumns == null || ignoreColumns.Length == 0 || !ignoreColumns.Contains(dcol.ColumnName, StringComparer.OrdinalIgnoreCase)))
                        {
                            drowReturnTable[dcol.ColumnName] = AES.EncryptToString(drow[dcol].ToString(), key, sNewIV);
                        }
                        else
                        {
                            drowReturnTable[dcol.ColumnName] = drow[dcol];
                        }
                    }
                    dtReturn.Rows.Add(drowReturnTable);
                }
                return dtReturn;
            }
            else
            {
                return data;
            }
        }

        /// <summary>
        /// Produce a new AES encrypted DataTable where only the DataColumn values are specified are encrypted by the AES algorithm, given the specified key.
        /// The IV column specified will not be encrypted, but will now contain a generated IV string value which will be needed to decrypt any value
        /// in any DataColumn within the new DataTable returned.
        /// </summary>
        /// <param name="data">The <see cref="DataTable"/> to be encrypted.</param>
        /// <param name="ivColumnName">The name of the IV DataColumn. This function will add the IV column if it does not exist.</param>
        /// <param name="key">The AES Key used to encrypt. Convertable to a string.</param>
        /// <param name="onlyColumns">DataColumns to be encrypted. Columns must exist in the supplied <see cref="DataTable"/> object.</param>
        /// <returns>A new Encrypted <see cref="DataTable"/></returns>
        public static DataTable AESEncryptOnly(this DataTable data, string ivColumnName, object key, params string[] onlyColumns)
        {
            if (data != null && data.Rows.Count > 0 && onlyColumns != null && onlyColumns.Length > 0)
            {
                foreach (string scol in onlyColumns)
                {
                    if (!data.Columns.Contains(scol))
                    {
                        throw new ArgumentException("A column in the onlyColumns that has been supplied does not exist in the DataTable supplied");
                    }
                }
                if (!data.Columns.Contains(ivColumnName))
                {
                    data.Columns.Add(ivColumnName);
                }
                DataTable dtReturn = new DataTable();
                foreach (DataColumn dc in data.Columns)
                {
                    dtReturn.Columns.Add(dc.ColumnName);
                }
                foreach (DataRow drow in data.Rows)
                {
                    string sNewIV = AES.CreateStringIV();
                    DataRow drowReturnTable = dtReturn.NewRow();
                    foreach (DataColumn dcol in data.Columns)
                    {
                        //If IV Column, set to new IV.
                        if (dcol.ColumnName.ToLower() == ivColumnName.ToLower())
                        {
                            drowReturnTable[dcol.ColumnName] = sNewIV;
                        }
                        //If Not DBNull or not empty string value, encrypt.
                        else if (drow[dcol] != DBNull.Value && !string.IsNullOrWhiteSpace(drow[dcol].ToString()) && (onlyColumns.Contains(dcol.ColumnName, StringComparer.OrdinalIgnoreCase)))
                        {
                            drowReturnTable[dcol.ColumnName] = AES.EncryptToString(drow[dcol].ToString(), key, sNewIV);
                        }
                        else
                        {
                            drowReturnTable[dcol.ColumnName] = drow[dcol];
                        }
                    }
                    dtReturn.Rows.Add(drowReturnTable);
                }
                return dtReturn;
            }
            else
            {
                return data;
            }
        }
    }
}
