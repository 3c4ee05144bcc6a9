/*
 * Stand-in for IQ Retail Enterprise's native API library, IQEntAPI.DLL, and for kernel32's
 * SetDllDirectory, which these Linux machines lack. It is not IQ: it serves a stand-in company,
 * a folder of data files (the "IQ Enterprise Directory" setting), so that the program's own code
 * can run. stubs.targets builds it as IQEntAPI.DLL.so, and kernel32.dll.so a copy of it.
 *
 * - IQ_API_Request_<Name> serves the JSON array in <dir>/<Name>.json a page at a time
 *   (record_limit records from record_offset, all without a limit).
 * - IQ_API_Request_GenericSQL runs IQ_SQL_Text on the SQLite file <dir>/company.db.
 * - IQ_API_Submit_Document_Sales_Order and _Quote check each line's Stock_Code and Quantity
 *   against <dir>/Stock_Attributes.json and append what they accept to
 *   <dir>/Submitted_Sales_Order.xml or <dir>/Submitted_Quote.xml.
 * A request without IQ_Partner_Passphrase is refused with IQ error code 1.
 */
#include <sqlite3.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* IQ error code of a refused request that is not an authentication or document error */
#define REQUEST_FAILED 3

/* SetDllDirectory keeps its directory in the process environment, so that the copy loaded as
 * kernel32.dll.so and the one loaded as IQEntAPI.DLL.so share it. */
#define DIRECTORY_VARIABLE "IQ_STAND_IN_DIRECTORY"

int SetDllDirectory(const char *directory)
{
    return setenv(DIRECTORY_VARIABLE, directory ? directory : ".", 1) == 0;
}

/* The stand-in company: the directory SetDllDirectory was given */
static const char *company_dir(void)
{
    const char *directory = getenv(DIRECTORY_VARIABLE);
    return directory ? directory : ".";
}

void IQ_API_Free_PChar(char *aChar)
{
    free(aChar);
}

/* The whole of <dir>/<name>, NUL-terminated; NULL when it can't be read. */
static char *read_company_file(const char *name)
{
    char path[4352];
    snprintf(path, sizeof path, "%s/%s", company_dir(), name);
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *data = malloc(size + 1);
    size_t got = fread(data, 1, size, f);
    data[got] = '\0';
    fclose(f);
    return data;
}

/* The first column of the first row of sql, its parameters bound as text (NULL as NULL); NULL
 * when there is no row or the statement fails (sqlite3_errmsg then tells why). */
static char *query(sqlite3 *db, const char *sql, int count, const char *params[])
{
    sqlite3_stmt *stmt;
    char *answer = NULL;
    if (sqlite3_prepare_v2(db, sql, -1, &stmt, NULL) != SQLITE_OK)
        return NULL;
    for (int i = 0; i < count; i++)
        sqlite3_bind_text(stmt, i + 1, params[i], -1, SQLITE_TRANSIENT);
    if (sqlite3_step(stmt) == SQLITE_ROW && sqlite3_column_type(stmt, 0) != SQLITE_NULL)
        answer = strdup((const char *)sqlite3_column_text(stmt, 0));
    sqlite3_finalize(stmt);
    return answer;
}

/* The value of the request's first member named key, wherever it stands. */
static char *request_value(sqlite3 *db, const char *request, const char *key)
{
    return query(db, "SELECT value FROM json_tree(?1) WHERE key = ?2", 2, (const char *[]){request, key});
}

/* Adds one column of a GenericSQL row to the JSON object row, keeping the value's type. */
static char *add_column(sqlite3 *db, char *row, const char *name, sqlite3_value *value)
{
    sqlite3_stmt *stmt;
    char *answer = NULL;
    sqlite3_prepare_v2(db, "SELECT json_set(?1, '$.\"' || ?2 || '\"', ?3)", -1, &stmt, NULL);
    sqlite3_bind_text(stmt, 1, row, -1, SQLITE_TRANSIENT);
    sqlite3_bind_text(stmt, 2, name, -1, SQLITE_TRANSIENT);
    sqlite3_bind_value(stmt, 3, value);
    if (sqlite3_step(stmt) == SQLITE_ROW)
        answer = strdup((const char *)sqlite3_column_text(stmt, 0));
    sqlite3_finalize(stmt);
    free(row);
    return answer;
}

/* The rows of every statement in sql, run on <dir>/company.db, as a JSON array; NULL with *why
 * set when a statement fails. */
static char *run_sql(sqlite3 *db, const char *sql, char **why)
{
    char path[4352];
    sqlite3 *company;
    sqlite3_stmt *stmt;
    char *records = strdup("[]");
    snprintf(path, sizeof path, "%s/company.db", company_dir());
    if (sqlite3_open(path, &company) != SQLITE_OK)
        *why = strdup(sqlite3_errmsg(company));
    while (!*why && sql && *sql)
    {
        if (sqlite3_prepare_v2(company, sql, -1, &stmt, &sql) != SQLITE_OK)
        {
            *why = strdup(sqlite3_errmsg(company));
            break;
        }
        if (!stmt)
            continue;
        int rc;
        while (records && (rc = sqlite3_step(stmt)) == SQLITE_ROW)
        {
            char *row = strdup("{}");
            for (int i = 0; row && i < sqlite3_column_count(stmt); i++)
                row = add_column(db, row, sqlite3_column_name(stmt, i), sqlite3_column_value(stmt, i));
            char *next = row ? query(db, "SELECT json_insert(?1, '$[#]', json(?2))", 2, (const char *[]){records, row}) : NULL;
            free(row);
            free(records);
            records = next;
        }
        if (!records)
            *why = strdup(sqlite3_errmsg(db));
        else if (rc != SQLITE_DONE)
            *why = strdup(sqlite3_errmsg(company));
        sqlite3_finalize(stmt);
    }
    sqlite3_close(company);
    if (*why)
    {
        free(records);
        return NULL;
    }
    char *answer = query(db, "SELECT json_object('iq_api_error', json_array(json_object('iq_error_code', 0)), "
                             "'iq_api_result_data', json_object('records', json(?1)))", 1, (const char *[]){records});
    free(records);
    return answer;
}

/* One page of the records in data, under member, with IQ's page data. */
static const char *PAGE_SQL =
    "WITH page AS (SELECT value, type FROM json_each(?1) "
    "              LIMIT coalesce(CAST(?2 AS INTEGER), -1) OFFSET coalesce(CAST(?3 AS INTEGER), 0)), "
    "     counted AS (SELECT count(*) AS n FROM page) "
    "SELECT json_object('iq_api_error', json_array(json_object('iq_error_code', 0)), "
    "    'iq_api_result_data', json_object('iq_root_json', json_object(?4, "
    "        (SELECT json_group_array(CASE WHEN type IN ('object', 'array') THEN json(value) ELSE value END) FROM page))), "
    "    'iq_page_data', json_object('record_count', n, 'next_offset', coalesce(CAST(?3 AS INTEGER), 0) + n)) "
    "FROM counted";

/* Answers one IQ_API_Request_* call: GenericSQL when member is NULL, else a page of <name>.json. */
static int serve(const char *name, const char *member, const char *request, char **result, int *length)
{
    sqlite3 *db;
    char *answer = NULL, *why = NULL;
    int code = 0;
    sqlite3_open(":memory:", &db);

    char *passphrase = query(db, "SELECT trim(value) FROM json_tree(?1) WHERE key = 'IQ_Partner_Passphrase'", 1, &request);
    if (!passphrase || !*passphrase)
    {
        code = 1;
        why = strdup("Partner passphrase is required");
    }
    else if (!member)
    {
        char *sql = request_value(db, request, "IQ_SQL_Text");
        answer = run_sql(db, sql, &why);
        free(sql);
    }
    else
    {
        char file[256];
        snprintf(file, sizeof file, "%s.json", name);
        char *data = read_company_file(file);
        if (!data)
        {
            why = malloc(strlen(company_dir()) + strlen(file) + 32);
            sprintf(why, "No data file %s/%s", company_dir(), file);
        }
        else
        {
            char *limit = request_value(db, request, "record_limit");
            char *offset = request_value(db, request, "record_offset");
            answer = query(db, PAGE_SQL, 4, (const char *[]){data, limit, offset, member});
            if (!answer)
                why = strdup(sqlite3_errmsg(db));
            free(limit);
            free(offset);
            free(data);
        }
    }
    if (!answer)
    {
        char code_text[16];
        if (!code)
            code = REQUEST_FAILED;
        snprintf(code_text, sizeof code_text, "%d", code);
        answer = query(db, "SELECT json_object('iq_api_error', json_array(json_object('iq_error_code', CAST(?1 AS INTEGER), "
                           "'iq_error_data', json_object('iq_error_data_items', json_array(json_object('iq_error_description', ?2))))))",
                       2, (const char *[]){code_text, why});
    }
    free(passphrase);
    free(why);
    sqlite3_close(db);
    *result = answer;
    *length = answer ? (int)strlen(answer) : 0;
    return code;
}

#define REQUEST(name, member)                                                                     \
    int IQ_API_Request_##name(const char *aParam, int aParamLength, char **aResult, int *aResultLength) \
    {                                                                                             \
        return serve(#name, member, aParam, aResult, aResultLength);                              \
    }

REQUEST(Debtor_Attributes, "debtors_master")
REQUEST(Stock_Attributes, "stock_master")
REQUEST(Debtor_Price_List, "debtor_stock_pricelists")
REQUEST(Stock_ContractPricing, "stock_contract_pricing")
REQUEST(Stock_ContractPricing_Itemized, "stock_contract_pricing_itemized")
REQUEST(Promotion, "stock_promotions")
REQUEST(Stock_MajorDepartment_Attributes, "stock_major_departments")
REQUEST(Document_Invoice, "processing_documents")
REQUEST(Document_Sales_Order, "processing_documents")
REQUEST(GenericSQL, NULL)

/* The start of the first <tag> element at or after from; *content is set to its text, or NULL
 * when it is empty (<tag />). */
static const char *find_element(const char *from, const char *tag, const char **content)
{
    size_t n = strlen(tag);
    for (const char *p = strchr(from, '<'); p; p = strchr(p + 1, '<'))
    {
        if (strncmp(p + 1, tag, n) == 0 && p[n + 1] && strchr(" \t\r\n/>", p[n + 1]))
        {
            const char *end = strchr(p, '>');
            if (!end)
                return NULL;
            *content = end[-1] == '/' ? NULL : end + 1;
            return p;
        }
    }
    return NULL;
}

/* The raw text between the first <tag> at or after from and its </tag>, as [*start, return);
 * NULL when there is none. An empty element gives an empty span. */
static const char *element_span(const char *from, const char *tag, const char **start)
{
    char close[128];
    const char *content;
    const char *open = find_element(from, tag, &content);
    if (!open)
        return NULL;
    if (!content)
        return *start = strchr(open, '>') + 1;
    snprintf(close, sizeof close, "</%s>", tag);
    *start = content;
    return strstr(content, close);
}

/* The text of the first <tag> at or after from, with XML's entities read; NULL when there is
 * none. *after is set past the element. */
static char *element_text(const char *from, const char *tag, const char **after)
{
    static const char *entities[][2] = {{"&lt;", "<"}, {"&gt;", ">"}, {"&amp;", "&"}, {"&quot;", "\""}, {"&apos;", "'"}};
    const char *start, *end = element_span(from, tag, &start);
    if (!end)
        return NULL;
    if (after)
        *after = end;
    char *text = malloc(end - start + 1), *out = text;
    while (start < end)
    {
        size_t i = 0;
        while (i < 5 && strncmp(start, entities[i][0], strlen(entities[i][0])) != 0)
            i++;
        if (i < 5)
        {
            *out++ = entities[i][1][0];
            start += strlen(entities[i][0]);
        }
        else
            *out++ = *start++;
    }
    *out = '\0';
    return text;
}

/* Writes text to out with XML's special characters escaped. */
static void write_escaped(FILE *out, const char *text)
{
    for (; *text; text++)
    {
        switch (*text)
        {
        case '<': fputs("&lt;", out); break;
        case '>': fputs("&gt;", out); break;
        case '&': fputs("&amp;", out); break;
        default: fputc(*text, out);
        }
    }
}

/* Answers IQ_API_Submit_Document_<kind>: refuses a request without a passphrase (IQ error code
 * 1) or with failing lines (IQ error code 2; line code 6 for an unknown Stock_Code, 1 for a
 * Quantity over its onhand without the ideNegativeStock override); else appends IQ_Root_XML to
 * <dir>/Submitted_<kind>.xml. */
static int submit(const char *kind, const char *request, char **result, int *length)
{
    sqlite3 *db;
    char *errors = NULL;
    size_t size = 0;
    int lines = 0;
    FILE *out = open_memstream(&errors, &size);
    *result = NULL;
    *length = 0;

    char *passphrase = element_text(request, "IQ_Partner_Passphrase", NULL);
    if (!passphrase || strspn(passphrase, " \t\r\n") == strlen(passphrase))
    {
        fclose(out);
        free(errors);
        free(passphrase);
        *result = strdup("<IQ_API_Result><IQ_Error_Code>1</IQ_Error_Code>"
                         "<IQ_Error_Description>Partner passphrase is required</IQ_Error_Description></IQ_API_Result>");
        *length = (int)strlen(*result);
        return 1;
    }

    sqlite3_open(":memory:", &db);
    char *overrides = element_text(request, "IQ_Overrides", NULL);
    int negative_allowed = overrides && strstr(overrides, ">ideNegativeStock<");
    char *stock = read_company_file("Stock_Attributes.json");
    const char *root_start, *root_end = element_span(request, "IQ_Root_XML", &root_start);
    char *root = root_end ? strndup(root_start, root_end - root_start) : strdup("");
    const char *code_at = root, *quantity_at = root;
    char *stock_code, *quantity;
    while ((stock_code = element_text(code_at, "Stock_Code", &code_at)))
    {
        quantity = element_text(quantity_at, "Quantity", &quantity_at);
        char *over = query(db, "SELECT coalesce(CAST(?3 AS REAL) > json_extract(value, '$.onhand'), 0) FROM json_each(?1) "
                               "WHERE json_extract(value, '$.stock_code') = ?2 LIMIT 1",
                           3, (const char *[]){stock, stock_code, quantity});
        if (!over || (strcmp(over, "1") == 0 && !negative_allowed))
        {
            fprintf(out, "<Error_Code>%d</Error_Code><Error_Description>Stock item ", over ? 1 : 6);
            write_escaped(out, stock_code);
            if (over)
            {
                fputs(": quantity ", out);
                write_escaped(out, quantity ? quantity : "");
                fputs(" exceeds the stock on hand", out);
            }
            else
                fputs(" not found", out);
            fputs("</Error_Description>", out);
            lines++;
        }
        free(over);
        free(stock_code);
        free(quantity);
    }
    fclose(out);

    if (lines)
    {
        *result = malloc(size + 200);
        *length = sprintf(*result, "<IQ_API_Result><IQ_Error_Code>2</IQ_Error_Code><IQ_Error_Description>%d document line(s) failed"
                                   "</IQ_Error_Description>%s</IQ_API_Result>", lines, errors);
    }
    else
    {
        char path[4352];
        snprintf(path, sizeof path, "%s/Submitted_%s.xml", company_dir(), kind);
        FILE *submitted = fopen(path, "ab");
        if (submitted)
        {
            fprintf(submitted, "<IQ_Root_XML>%s</IQ_Root_XML>\n", root);
            fclose(submitted);
        }
    }
    free(errors);
    free(root);
    free(overrides);
    free(stock);
    free(passphrase);
    sqlite3_close(db);
    return lines ? 2 : 0;
}

int IQ_API_Submit_Document_Sales_Order(const char *aParam, int aParamLength, char **aResult, int *aResultLength)
{
    return submit("Sales_Order", aParam, aResult, aResultLength);
}

int IQ_API_Submit_Document_Quote(const char *aParam, int aParamLength, char **aResult, int *aResultLength)
{
    return submit("Quote", aParam, aResult, aResultLength);
}
