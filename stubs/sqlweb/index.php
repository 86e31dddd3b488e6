<?php
// Stand-in for the SqlWeb service, which can't be had: runs each posted query with PDO against
// MariaDB and answers in the service's JSON shape. Start: php -S 127.0.0.1:8088 stubs/sqlweb/index.php
// Database host or socket, user and password come from SQLWEB_DB_HOST, SQLWEB_DB_SOCKET,
// SQLWEB_DB_USER and SQLWEB_DB_PASSWORD; by default root through the local server's socket.

header('Content-Type: application/json');

$request = json_decode(file_get_contents('php://input'), true);
if (!is_array($request) || !isset($request['query'])) {
    http_response_code(400);
    exit(json_encode(['status' => ['errno' => 1105, 'error' => 'A JSON body with a query is required.']]));
}

// Turns a value written by DataConverter.EscapeValue back into a PHP value and a PDO type.
function decode_value($text)
{
    if ($text === null || $text === 'null') {
        return [null, PDO::PARAM_NULL];
    }
    if ($text === 'yes' || $text === 'no') {
        return [$text === 'yes', PDO::PARAM_BOOL];
    }
    if (preg_match('/^"(.*)"$/s', $text, $m)) {
        // The escapes JSON lacks are rewritten, then JSON decodes the rest, \uXXXX pairs included.
        $json = preg_replace_callback('/\\\\(.)/s', function ($e) {
            $map = ['a' => '\\u0007', 'v' => '\\u000b', "'" => "'", '?' => '?'];
            return $map[$e[1]] ?? $e[0];
        }, $m[1]);
        return [json_decode('"' . $json . '"'), PDO::PARAM_STR];
    }
    if (preg_match("/^x'([0-9A-Fa-f]*)'$/", $text, $m)) {
        return [hex2bin($m[1]), PDO::PARAM_LOB];
    }
    if (preg_match("/^'(.*)'$/s", $text, $m)) {
        return [$m[1], PDO::PARAM_STR];
    }
    if (preg_match('/^-?\d{1,18}$/', $text)) {
        return [(int)$text, PDO::PARAM_INT];
    }
    return [$text, PDO::PARAM_STR];
}

$result = ['status' => ['errno' => 0, 'error' => ''], 'meta' => [], 'data' => []];
try {
    $dsn = getenv('SQLWEB_DB_HOST')
        ? 'mysql:host=' . getenv('SQLWEB_DB_HOST')
        : 'mysql:unix_socket=' . (getenv('SQLWEB_DB_SOCKET') ?: '/run/mysqld/mysqld.sock');
    if (!empty($request['database'])) {
        $dsn .= ';dbname=' . $request['database'];
    }
    $pdo = new PDO($dsn . ';charset=utf8mb4', getenv('SQLWEB_DB_USER') ?: 'root', getenv('SQLWEB_DB_PASSWORD') ?: '', [
        PDO::ATTR_ERRMODE => PDO::ERRMODE_EXCEPTION,
        PDO::ATTR_EMULATE_PREPARES => false,
        PDO::ATTR_STRINGIFY_FETCHES => false,
    ]);

    $query = $request['query'];
    $stmt = $pdo->prepare($query);
    // With a ? placeholder outside quotes the parameters bind by position, otherwise by name.
    $unquoted = preg_replace('/\'(?:[^\'\\\\]|\\\\.)*\'|"(?:[^"\\\\]|\\\\.)*"|`(?:[^`]|``)*`/s', '', $query);
    $positional = strpos($unquoted, '?') !== false;
    $position = 0;
    foreach ($request['parameters'] ?? [] as $name => $text) {
        [$value, $type] = decode_value($text);
        $key = $positional ? ++$position : ':' . ltrim($name, '@:?');
        $stmt->bindValue($key, $value, $type);
    }
    $stmt->execute();

    $blobs = [];
    for ($i = 0; $i < $stmt->columnCount(); $i++) {
        $meta = $stmt->getColumnMeta($i);
        $result['meta'][] = $meta;
        $blobs[$i] = ($meta['native_type'] ?? '') === 'BLOB';
    }
    if ($stmt->columnCount() > 0) {
        while (($row = $stmt->fetch(PDO::FETCH_NUM)) !== false) {
            foreach ($row as $i => $value) {
                if ($blobs[$i] && $value !== null) {
                    $row[$i] = base64_encode($value);
                }
            }
            $result['data'][] = $row;
        }
    }
} catch (PDOException $e) {
    $errno = (int)($e->errorInfo[1] ?? $e->getCode());
    $result = ['status' => ['errno' => $errno ?: 1105, 'error' => $e->getMessage()], 'meta' => [], 'data' => []];
}

echo json_encode($result, JSON_INVALID_UTF8_SUBSTITUTE);
