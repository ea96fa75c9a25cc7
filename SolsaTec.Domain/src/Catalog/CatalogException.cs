/*
 * Exception type for catalog lookups; TableInfo.Field throws it when a requested field key is not
 * in the table.
 */
using System;

namespace SolsaTec.Domain.Catalog;

public sealed class CatalogException(string message) : Exception(message);
