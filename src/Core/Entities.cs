using System;
using System.Collections.Generic;
using POS.Core.Enums;

namespace POS.Core.Entities;

/// <summary>A sale with its lines; a counter's sale names the Counter it was made on.</summary>
public class Sale
{
    public int SaleId { get; set; }
    public string InvoiceNo { get; set; } = "";
    public DateTime SaleDate { get; set; }
    public int? CustomerId { get; set; }
    public int UserId { get; set; }
    public int? CounterId { get; set; }
    public decimal SubTotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Vat { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal Paid { get; set; }
    public decimal ChangeAmount { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public SaleStatus Status { get; set; }
    public List<SaleDetail> Details { get; set; } = new();
}

/// <summary>One line of a sale.</summary>
public class SaleDetail
{
    public int SaleDetailId { get; set; }
    public int SaleId { get; set; }
    public int ItemId { get; set; }
    public int? ItemBatchId { get; set; }
    public decimal Qty { get; set; }
    public decimal SaleRate { get; set; }
    public decimal CostRate { get; set; }
    public decimal Discount { get; set; }
    public decimal Amount { get; set; }
    public decimal Profit { get; set; }
    public string? LineDescription { get; set; }
}

/// <summary>The Settings row: this seat's mode, its counter name and where the server POS is.</summary>
public class AppConfiguration
{
    public int AppConfigurationId { get; set; }
    public SystemMode SystemMode { get; set; }
    public string? ServerIp { get; set; }
    public int ApiPort { get; set; }
    public string? CounterName { get; set; }
}

/// <summary>A counter seat with its own invoice code (C1, C2…).</summary>
public class Counter
{
    public int CounterId { get; set; }
    public string? CounterName { get; set; }
    public string? InvoiceCode { get; set; }
    public int NextInvoiceNo { get; set; }
    public bool IsActive { get; set; }
}

public class AuditLog
{
    public int AuditLogId { get; set; }
    public DateTime Date { get; set; }
    public string Action { get; set; } = "";
    public string Module { get; set; } = "";
    public string Details { get; set; } = "";
}
