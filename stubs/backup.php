<?php
// Stand-in for the site's backup writer, which can't be had here: makes a backup copy that
// BackupDocuments and the recovery engine read. JSON on standard input: folder, vault, password,
// named, files (each: path, form, field, page; name, state, created, expires optional).
$in=json_decode(stream_get_contents(STDIN),true);$key=sodium_crypto_secretbox_keygen();$index=['version'=>1,'files'=>[]];
// A secretbox nonce followed by the secretbox, as the engine opens it.
function seal($plain,$key){$nonce=random_bytes(SODIUM_CRYPTO_SECRETBOX_NONCEBYTES);return $nonce.sodium_crypto_secretbox($plain,$nonce,$key);}
foreach($in['files'] as $file){$id=bin2hex(random_bytes(16));$plain=file_get_contents($file['path']);
    $path=implode('/',str_split(substr($id,0,10),2)).'/'.$id.'.mfenc';
    @mkdir(dirname($in['folder'].'/'.$path),0777,true);file_put_contents($in['folder'].'/'.$path,seal($plain,$key));
    $index['files'][$id]=['id'=>$id,'name'=>$file['name']??basename($file['path']),'path'=>$path,'size'=>strlen($plain),
        'created'=>$file['created']??time(),'expires'=>$file['expires']??time()+30*86400,'state'=>$file['state']??'retained',
        'context'=>['form'=>$file['form'],'field'=>$file['field'],'page'=>$file['page']]];}
file_put_contents($in['folder'].'/index.json',json_encode($index));
$salt=random_bytes(SODIUM_CRYPTO_PWHASH_SALTBYTES);
file_put_contents($in['vault'],($in['named']?'3DISKEY1':'').$salt.seal($key,sodium_crypto_pwhash(SODIUM_CRYPTO_SECRETBOX_KEYBYTES,
    $in['password'],$salt,SODIUM_CRYPTO_PWHASH_OPSLIMIT_INTERACTIVE,SODIUM_CRYPTO_PWHASH_MEMLIMIT_INTERACTIVE,SODIUM_CRYPTO_PWHASH_ALG_ARGON2ID13)));
