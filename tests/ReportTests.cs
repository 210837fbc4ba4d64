/*
 * Checks Report.LoadFromXml on a small package: package attributes, statement fields copied into
 * Attributes and the first part, nested parts in file order, and malformed XML surfacing as
 * XmlException.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Reporting;
using Xunit;

public class ReportTests
{
    [Fact]
    public void LoadsAttributesAndPartsInFileOrder()
    {
        // The form that DeclarationControl.LoadFromXml hands on for each statement.
        var report = new Report();
        // "Паспорт" and "Адрес" have no child Атрибут, so they are fields; "Доходы" and "Налоги"
        // are parts.
        report.LoadFromXml(
            "<Пакет>" +
            "<Атрибут Имя=\"ОтметкаВремени\" Значение=\"2026-03-30T10:15:00\" />" +
            "<Справка>" +
            "<Атрибут Имя=\"Паспорт\" Значение=\"4510 123456\" />" +
            "<Атрибут Имя=\"Доходы\">" +
            "<Атрибут Имя=\"Январь\" Значение=\"100\" /><Атрибут Имя=\"Февраль\" />" +
            "</Атрибут>" +
            "<Атрибут Имя=\"Адрес\" Значение=\"Москва\" />" +
            "<Атрибут Имя=\"Налоги\"><Атрибут Имя=\"Январь\" Значение=\"13\" /></Атрибут>" +
            "</Справка>" +
            "</Пакет>");

        Assert.Equal("2026-03-30T10:15:00", report.Attributes["ОтметкаВремени"]);
        Assert.Equal("4510 123456", report.Attributes["Паспорт"]);
        Assert.Equal("Москва", report.Attributes["Адрес"]);
        // "Справка" comes first because LoadFromXml adds it before reading anything.
        Assert.Equal(new[] { "Справка", "Доходы", "Налоги" }, report.Parts.Select(x => x.Title));
        Assert.Equal(new[] { Row("Паспорт", "4510 123456"), Row("Адрес", "Москва") }, report.Parts[0].Rows);
        // "Февраль" has no Значение, so it reads as an empty string.
        Assert.Equal(new[] { Row("Январь", "100"), Row("Февраль", "") }, report.Parts[1].Rows);
        Assert.Equal(new[] { Row("Январь", "13") }, report.Parts[2].Rows);
    }

    [Fact]
    public void MalformedXmlThrows()
    {
        // The unclosed Справка makes LoadXml throw before Attributes or Parts are replaced.
        Assert.Throws<XmlException>(() => new Report().LoadFromXml("<Пакет><Справка></Пакет>"));
    }

    private static KeyValuePair<string, string> Row(string name, string value)
    {
        return new KeyValuePair<string, string>(name, value);
    }
}
