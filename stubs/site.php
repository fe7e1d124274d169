<?php
// Stand-in for the WordPress site and its upload plugin's desktop routes, which can't be had here:
// `php stubs/site.php PORT NAME:PASSWORD:ROLE …` serves HTTPS on 127.0.0.1 with stubs/localhost.pem.
// Its licence is never active: the plugin checks it with a licence server that can't be reached
// here, and a stand-in for that server always refuses, so no argument or setting lets it pass.
$users=[];foreach(array_slice($argv,2) as $user){[$name,$password,$role]=explode(':',$user,3);$users["$name:$password"]=$role;}
$server=stream_socket_server("tls://127.0.0.1:$argv[1]",$number,$error,STREAM_SERVER_BIND|STREAM_SERVER_LISTEN,
    stream_context_create(['ssl'=>['local_cert'=>__DIR__.'/localhost.pem']]))or exit("$error\n");
function answer($request,$users){
    $route='#^GET /wp-json/renrodor-multifiles-desktop/v1/(status|files\?page=\d+|files/[a-f0-9]{32}/download) #';
    if(!preg_match($route,$request,$path))return ['404 Not Found','{"code":"rest_no_route"}'];
    preg_match('/^X-RENRODOR-Credentials:\s*(\S+)/mi',$request,$credentials);
    $role=$users[base64_decode($credentials[1]??'')]??null;
    if($role===null)return ['401 Unauthorized','{"code":"tdmf_credentials"}'];
    if($role!=='administrator')return ['403 Forbidden','{"code":"tdmf_permission"}'];
    return $path[1]==='status'?['200 OK','{"license":"inactive"}']:['403 Forbidden','{"code":"tdmf_license"}'];
}
while(true){if(!$client=@stream_socket_accept($server,-1))continue;$request='';
    while(!str_contains($request,"\r\n\r\n")&&($line=fgets($client))!==false)$request.=$line;
    [$status,$body]=answer($request,$users);
    fwrite($client,"HTTP/1.1 $status\r\nContent-Type: application/json\r\nContent-Length: ".strlen($body)."\r\nConnection: close\r\n\r\n$body");
    fclose($client);}
